/*
 * Wraps log4net so the rest of the program gets one cached logger per type, with each message
 * tagged by the caller's member name and line number. The first Logger created configures log4net,
 * from a config file beside the program or else from the default configuration. It then moves
 * every file appender's output into a per-user folder. Loggers are handed out through GetLogger,
 * which guards the shared cache and the one-time setup with a single lock.
 */
using log4net;
using log4net.Appender;
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Principal;

namespace PeldaVex
{
    public class Logger
    {
        /// <summary>
        /// Static, so log4net is configured once per process; it is only read and set from the
        /// constructor, which GetLogger calls while holding _lock.
        /// </summary>
        private static bool _logInitialized;
        /// <summary>
        /// Holds one wrapper per type, so repeated GetLogger calls for the same type return the
        /// same instance.
        /// </summary>
        private static readonly Dictionary<Type, Logger> _loggers = new Dictionary<Type, Logger>();
        private ILog _logger;
        private static readonly object _lock = new object();

        /// <summary>
        /// Stores the caller's member name and line in log4net thread-context properties named
        /// "method" and "line", which layouts can print. The message is returned unchanged, and the
        /// properties stay on the thread until the next call overwrites them.
        /// </summary>
        private static object WrapMessage(object message, string methodName = "", int lineNumber = 0)
        {
            log4net.ThreadContext.Properties["method"] = methodName;
            log4net.ThreadContext.Properties["line"] = lineNumber;
            return message;
        }

        public static string SerializeException(Exception exception)
        {
            return SerializeException(exception, string.Empty);
        }

        /// <summary>
        /// Appends the outer exception first, then recurses into inner exceptions, separating them
        /// with a blank line. For example, A wrapping B gives "A\n&lt;stack A&gt;\n\nB\n&lt;stack
        /// B&gt;". A null exception yields an empty string.
        /// </summary>
        private static string SerializeException(Exception e, string exceptionMessage)
        {
            if (e == null)
            {
                return string.Empty;
            }
            exceptionMessage = string.Format(CultureInfo.InvariantCulture, "{0}{1}{2}\n{3}", exceptionMessage, string.IsNullOrEmpty(exceptionMessage) ? string.Empty : "\n\n", e.Message, e.StackTrace);
            if (e.InnerException != null)
            {
                exceptionMessage = SerializeException(e.InnerException, exceptionMessage);
            }
            return exceptionMessage;
        }

        private Logger(ILog logger)
        {
            _logger = logger;
            EnsureInitialized();
        }

        public static Logger GetLogger(Type type)
        {
            // Makes the lookup and the Add one atomic step; otherwise two threads could both miss
            // the key, and the second Add would throw on the duplicate.
            lock (_lock)
            {
                if (_loggers.ContainsKey(type))
                {
                    return _loggers[type];
                }
                // Constructing the first wrapper here triggers the one-time log4net configuration
                // while the lock is still held.
                Logger logger = new Logger(LogManager.GetLogger(type));
                _loggers.Add(type, logger);
                return logger;
            }
        }

        public static Logger GetLogger<T>()
        {
            return GetLogger(typeof(T));
        }

        public void Debug(object message, [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0)
        {
            // Checking the level first means nothing is written to the thread context when this
            // level is off.
            if (_logger.IsDebugEnabled)
            {
                _logger.Debug(WrapMessage(message, memberName, lineNumber));
            }
        }

        public void Info(object message, [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0)
        {
            if (_logger.IsInfoEnabled)
            {
                _logger.Info(WrapMessage(message, memberName, lineNumber));
            }
        }

        public void Warn(object message, [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0)
        {
            if (_logger.IsWarnEnabled)
            {
                _logger.Warn(WrapMessage(message, memberName, lineNumber));
            }
        }

        public void Error(object message, [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0)
        {
            if (_logger.IsErrorEnabled)
            {
                _logger.Error(WrapMessage(message, memberName, lineNumber));
            }
        }

        public void Fatal(object message, [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0)
        {
            if (_logger.IsFatalEnabled)
            {
                _logger.Fatal(WrapMessage(message, memberName, lineNumber));
            }
        }

        /// <summary>
        /// These exception overloads skip the enabled check and leave level filtering to log4net.
        /// </summary>
        public void Debug(object message, Exception exception, [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0)
        {
            _logger.Debug(WrapMessage(message, memberName, lineNumber), exception);
        }

        public void Info(object message, Exception exception, [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0)
        {
            _logger.Info(message, exception);
        }

        public void Warn(object message, Exception exception, [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0)
        {
            _logger.Warn(WrapMessage(message, memberName, lineNumber), exception);
        }

        public void Error(object message, Exception exception, [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0)
        {
            _logger.Error(WrapMessage((string)message, memberName, lineNumber), exception);
        }

        public void Fatal(object message, Exception exception, [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0)
        {
            _logger.Fatal(WrapMessage(message, memberName, lineNumber), exception);
        }

        private void Initialize()
        {
            // The config file is looked up in the folder returned by HulpPaden.EigenMap(). If it
            // is absent, XmlConfigurator.Configure() falls back to the application's own
            // configuration.
            FileInfo fileInfo = new FileInfo(Path.Combine(HulpPaden.EigenMap(), "RenveVex.log4net.config"));
            if (fileInfo.Exists)
            {
                log4net.Config.XmlConfigurator.Configure(fileInfo);
            }
            else
            {
                log4net.Config.XmlConfigurator.Configure();
            }
            // The flag is set before the appenders are redirected, so later loggers skip all
            // configuration.
            _logInitialized = true;
            InitializeLogger();
        }

        private void EnsureInitialized()
        {
            if (!_logInitialized)
            {
                Initialize();
            }
        }

        private void InitializeLogger()
        {
            // The base folder comes from a current-user registry value; a missing or empty value
            // falls back to the local application data folder.
            string template = RegistryHelper.ReadValue<string>(Microsoft.Win32.Registry.CurrentUser, "Software\\Evriza PDF Creator (Printer)", "LocalAppData");
            if (string.IsNullOrEmpty(template))
            {
                template = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            }
            template = Path.Combine(template, "Evriza");
            // Each file appender keeps only its file name, which is moved under the base folder's
            // subfolder. For example, a configured "C:\logs\app.log" becomes
            // "<base>\<subfolder>\app.log". ActivateOptions applies the new path.
            foreach (IAppender appender in LogManager.GetRepository().GetAppenders().Where(iAppender => iAppender is FileAppender))
            {
                FileAppender fileAppender = appender as FileAppender;
                fileAppender.File = Path.Combine(template, Path.GetFileName(fileAppender.File));
                fileAppender.ActivateOptions();
            }
        }
    }
}
