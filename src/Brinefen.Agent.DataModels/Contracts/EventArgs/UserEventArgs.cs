namespace Brinefen.Agent.DataModels.Contracts.EventArgs;

public class UserEventArgs : System.EventArgs
{
    public int UserId { get; set; }
    public string UserName { get; set; }
}
