namespace Dormerio.Contracts;

/// <summary>Provides access to registered services.</summary>
public interface IServiceProvider
{
    /// <summary>Gets the service of the requested type.</summary>
    T GetService<T>(ErrorAction errorAction = ErrorAction.Exception) where T : class;
}
