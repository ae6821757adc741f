namespace EvroBex.UI.Localization;

/// <summary>
///     The texts the views bind, in English
/// </summary>
public class LocalizableResources
{
    public string Version { get; } = "Version";
    public MainResources Main { get; } = new();
    public ChatResources Chat { get; } = new();
    public DashboardResources Dashboard { get; } = new();

    public class MainResources
    {
        public string ConnectingToMainService { get; } = "Connecting to the main service...";
    }

    public class ChatResources
    {
        public string You { get; } = "You";
        public string Initializing { get; } = "Connecting to chat...";
        public string ChatArchived { get; } = "This chat has been archived";
        public string Typing { get; } = "typing...";
        public string TypeYourMessageHere { get; } = "Type your message here";
        public string ServerConnectionProblem { get; } = "There is a problem connecting to the chat server. Please try again later.";
        public string ThereIsAProblemToSendYourMessage { get; } = "There is a problem sending your message. Please try again.";
    }

    public class DashboardResources
    {
        public string Caption1 { get; } = "Welcome";
        public string Caption2 { get; } = "Your computer is looked after by your service provider. Reach them here.";
        public string Customer { get; } = "Customer";
        public string Email { get; } = "Email";
        public string Phone { get; } = "Phone";
        public string ServiceProvider { get; } = "Provider";
    }
}
