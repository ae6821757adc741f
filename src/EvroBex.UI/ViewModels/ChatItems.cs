namespace EvroBex.UI.ViewModels;

/// <summary>A day line between the messages</summary>
public class DateChatItem
{
    public string Value { get; set; }
}

/// <summary>A message the user sent</summary>
public class UserChatItem
{
    public string Value { get; set; }
    public string DateString { get; set; }
}

/// <summary>A message from the shop</summary>
public class ShopChatItem
{
    public string Value { get; set; }
    public string DateString { get; set; }
}
