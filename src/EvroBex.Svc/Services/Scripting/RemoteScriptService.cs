namespace EvroBex.Svc.Services.Scripting;

public class RemoteScriptService
{
}
