using System.Threading.Tasks;
using EvroBex.Contracts.Desktop.Messages;

namespace EvroBex.Svc.Services
{
    public interface IUiManagerServiceBase
    {
        void Initialize();
        Task<bool> CanRecordScreen();
        Task<ConnectionIssueOccuredResult> ConnectionIssueOccured();
        Task<EnsureScreenRecordAllowedResult> EnsurePermissionsAllowed();
        Task NewChatMessageNotification();
        Task<byte[]> RequestScreenshot();
        Task<bool> SaveScreenshotToFile(string filePath);
        Task SendWrongSetupDataToUi();
        Task<bool> ShowPopupUiMessage(PopupUiMessage message);
        Task<bool> ShowPermissionsDialog();
    }
}
