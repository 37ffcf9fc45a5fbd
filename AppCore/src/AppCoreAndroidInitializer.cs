/*
 * Sets up an app-core bootstrapper for Android in one extension call. It writes process-wide
 * static options for the HTTP handler factory and the JSON serializer, then stores the
 * local-storage subdirectory in the bootstrapper's main context. Last, it registers the Android
 * implementations of each service interface and returns the registration chain.
 */
using AppCore.Implementations;
using AppCore.Interfaces;
using AppCore.XamAnd.Implementations;
using HttpClientHandlerFactory = EventsApp.Droid.HttpClientHandlerFactory;
using Newtonsoft.Json;

namespace AppCore
{
public static class AppCoreAndroidInitializer
{
  public static IAppCoreBootstrapper EnableAndroidDefaultModules(
    this IAppCoreBootstrapper bootstrapper, 
    string localStorageSubPath = "appcore", 
    DateTimeZoneHandling defaultJsonDateTimeZoneHandling = DateTimeZoneHandling.Utc,
    DateFormatHandling defaultJsonDateFormatHandling = DateFormatHandling.IsoDateFormat,
    bool disableNativeCaching = true)
  {
    // These are static assignments, so they apply to every later use of these types, not only to
    // this bootstrapper.
    HttpClientHandlerFactory.DisableNativeCaching = disableNativeCaching;
    NewtonsoftJsonSerializer.DefaultDateFormatHandling = defaultJsonDateFormatHandling;
    NewtonsoftJsonSerializer.DefaultDateTimeZoneHandling = defaultJsonDateTimeZoneHandling;

    bootstrapper.MainContext.SetItem("localstorageappmodule.subdirectory", localStorageSubPath);

    return bootstrapper
      .Register<IHttpClientHandlerFactory, HttpClientHandlerFactory>()
      .Register<ILocalMachineAppModule, MachineAppModule>()
      .Register<ILocalStorageAppModule, LocalStorageAppModule>()
      .Register<IPersistenceAppModule, AppCore.XamAnd.Implementations.PersistenceAppModule>()
      .Register<IJsonSerializer, NewtonsoftJsonSerializer>();
  }
}
}
