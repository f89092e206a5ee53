// Stand-in for Outlook's interop assembly (Microsoft.Office.Interop.Outlook): only the types and members 016 calls
// (OpenMailMgr.SendMailDirect, which sends through a running Outlook). Outlook can't run here: there is no class behind them.
namespace Microsoft.Office.Interop.Outlook
{
    public interface Application
    {
        object CreateItem(OlItemType ItemType);
    }
    public interface MailItem
    {
        System.DateTime DeferredDeliveryTime { get; set; }
        OlImportance Importance { get; set; }
        string Subject { get; set; }
        string To { get; set; }
        string CC { get; set; }
        string BCC { get; set; }
        string Body { get; set; }
        Attachments Attachments { get; }
        void Display(object Modal);
        void Send();
    }
    public interface Attachments
    {
        object Add(object Source, object Type, object Position, object DisplayName);
    }
    public enum OlItemType { olMailItem = 0 }
    public enum OlImportance { olImportanceNormal = 1 }
    public enum OlAttachmentType { olByValue = 1 }
}
