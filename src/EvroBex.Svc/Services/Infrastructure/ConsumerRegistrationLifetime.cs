namespace EvroBex.Svc.Services.Infrastructure;

public enum ConsumerRegistrationLifetime
{
    PerDependency
}
