/*
 * Holds process-wide state as public static members with no behavior of its own, so any code can
 * read or replace them at any time.
 */
using ObneVio;
using TalbeNia;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

public class DownloadState
{
    /// <summary>
    /// The four lists start empty when the class is first used and are shared by every reader
    /// rather than held per instance.
    /// </summary>
    public static List<String> readyfiles = new List<String>();
    public static List<String> readydirs = new List<String>();
    public static List<String> alldata = new List<String>();
    public static List<String> OverlaySetsDatabase = new List<String>();
    /// <summary>
    /// These strings stay null until some caller assigns them.
    /// </summary>
    public static String Setup_auth;
    public static String Toggle_auth;
    public static String SavePDF_auth;
    public static String PrintPDF_auth;
    public static String EmailPDF_auth;
    public static String MagicWand_auth;
    public static String Buy_auth;
    public static String Help_auth;
    public static String Sets_auth;
    public static String dland { get; set; }
    public static String cur_land { get; set; }
    public static String setid { get; set; }
    public static String outdir { get; set; }
}
