namespace Dormerio.Contracts;

/// <summary>Consumer of services provided by a service provider.</summary>
public interface IServiceUser
{
    /// <summary>Called when the services are engaged.</summary>
    void EngagingServiceHandler(ServiceProvider sp);

    /// <summary>Called when the view models are engaged.</summary>
    void EngagingViewModelHandler(ServiceProvider sp);

    /// <summary>Called when the services are closed.</summary>
    void ClosingServiceHandler();
}
