/*
 * Creates every service once at startup and exposes them through the static Current, which the
 * services use to reach one another.
 */
namespace Porifera.Services;

public class ServiceManager
{
    public static ServiceManager Current;
    
    public PersistenceService PersistenceService { get; }
    public AuthenticationService AuthenticationService { get; }
    public ApiService ApiService { get; }
    public DiscoveryService DiscoveryService { get; }
    public HtmlConversionService HtmlConversionService { get; }
    public UserNotificationService UserNotificationService { get; }
        
    public Main SceneRoot{ get; set; }

    public ServiceManager()
    {
        // A second construction throws, so Current keeps pointing at the first instance.
        if (Current != null)
        {
            throw new InvalidOperationException("ServiceManager is a singleton but has been instantiated twice");
        }
        Current = this;
        
        AuthenticationService = new AuthenticationService();
        ApiService = new ApiService();
        DiscoveryService = new DiscoveryService();
        HtmlConversionService = new HtmlConversionService();
        UserNotificationService = new UserNotificationService();
        // Loaded last, so PersistenceService is null while the other constructors run, and they
        // must not reach it through Current.
        PersistenceService = Porifera.Services.PersistenceService.Load();
    }
}
