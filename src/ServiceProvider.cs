/*
 * Process-wide service registry: one lazily created instance maps each type to the object
 * registered under it, and static properties fetch the known services, throwing when one is
 * missing. Setup code registers instances first. Engage(0) and then Engage(1) run each
 * IServiceUser's service handler and view-model handler once per registered type, and Close runs
 * each one's closing handler. The logging service is the only entry created on demand, as a
 * console logger, when none was registered.
 */
namespace Dormerio
{
    using System;
    using System.Collections.Generic;
    using Dormerio.Contracts;
    using Dormerio.Models;
    using Dormerio.Services;
    using static Dormerio.Services.LoggingService;
    using Dormerio.ViewModels;

    public class ServiceProvider : Dormerio.Contracts.IServiceProvider
    {
        /// <summary>
        /// Created on the first read of Current and never replaced after that.
        /// </summary>
        private static ServiceProvider instance;

        public static ServiceProvider Current
        {
            get
            {
                if (instance == null)
                {
                    instance = new ServiceProvider();
                }

                return instance;
            }
        }

        public static ILoggingService ILoggingService
        {
            get
            {
                // Checking with ErrorAction.Null lets a missing logger be replaced by a
                // ConsoleLogging instead of throwing; a logger registered later replaces it
                // through RegisterInstance.
                if (Current.GetService<ILoggingService>(ErrorAction.Null) == null)
                {
                    Current.RegisterInstance<ILoggingService>(new ConsoleLogging());
                }

                return Current.GetService<ILoggingService>(ErrorAction.Exception);
            }
        }

        /// <summary>
        /// These accessors use ErrorAction.Exception, so reading one before its service is
        /// registered throws InvalidOperationException with the type's name.
        /// </summary>
        public static IInstaller IInstaller => Current.GetService<IInstaller>(ErrorAction.Exception);

        public static MultiPassModel MultiPassModel => Current.GetService<MultiPassModel>(ErrorAction.Exception);

        public static InstallationViewModel InstallationViewModel => Current.GetService<InstallationViewModel>(ErrorAction.Exception);

        public static RootViewModel RootViewModel => Current.GetService<RootViewModel>(ErrorAction.Exception);

        public static PreviousDormerioViewModel PreviousDormerioViewModel => Current.GetService<PreviousDormerioViewModel>(ErrorAction.Exception);

        public static FeatureViewModel FeatureViewModel => Current.GetService<FeatureViewModel>(ErrorAction.Exception);

        public static LocalizationViewModel LocalizationViewModel => Current.GetService<LocalizationViewModel>(ErrorAction.Exception);

        public static PathViewModel PathViewModel => Current.GetService<PathViewModel>(ErrorAction.Exception);

        public static IDialogService DialogService => Current.GetService<IDialogService>(ErrorAction.Exception);

        public static DormerioServices DormerioServices => Current.GetService<DormerioServices>(ErrorAction.Exception);

        public static DetectionModel DetectionModel => Current.GetService<DetectionModel>(ErrorAction.Exception);

        public static LocalMachine LocalMachine => Current.GetService<LocalMachine>(ErrorAction.Exception);

        public static EngineModel EngineModel => Current.GetService<EngineModel>(ErrorAction.Exception);

        public static SysTestModel SysTestModel => Current.GetService<SysTestModel>(ErrorAction.Exception);

        public static PlanModel PlanModel => Current.GetService<PlanModel>(ErrorAction.Exception);

        public static ProgressViewModel ProgressViewModel => Current.GetService<ProgressViewModel>(ErrorAction.Exception);

        public static MiscViewModel MiscViewModel => Current.GetService<MiscViewModel>(ErrorAction.Exception);

        public static ModifyViewModel ModifyViewModel => Current.GetService<ModifyViewModel>(ErrorAction.Exception);

        public static VersionViewModel VersionViewModel => Current.GetService<VersionViewModel>(ErrorAction.Exception);

        public static CommandViewModel CommandViewModel => Current.GetService<CommandViewModel>(ErrorAction.Exception);

        /// <summary>
        /// Keyed by the type argument given to RegisterInstance, not by the object's runtime type,
        /// so a service stored as ILoggingService is found only through
        /// GetService&lt;ILoggingService&gt;.
        /// </summary>
        private Dictionary<Type, object> typeRegistry = new Dictionary<Type, object>();
        /// <summary>
        /// Record the types whose handler has already run at level 0 and at level 1, so repeated
        /// Engage calls run handlers only for services registered since the last call.
        /// </summary>
        private List<Type> level0;
        private List<Type> level1;

        private ServiceProvider()
        {
            this.level0 = new List<Type>();
            this.level1 = new List<Type>();
        }

        public T GetService<T>(ErrorAction errorAction = ErrorAction.Exception)
            where T : class
        {
            // A missing type throws or returns null, as the caller chooses; any ErrorAction other
            // than Exception returns null.
            if (this.typeRegistry.TryGetValue(typeof(T), out object service) == false)
            {
                switch (errorAction)
                {
                    case ErrorAction.Exception:
                        throw new InvalidOperationException("Not available:" + typeof(T).Name);
                    case ErrorAction.Null:
                    default:
                        return null;
                }
            }

            // A registered null instance is found but comes back as null, even with
            // ErrorAction.Exception.
            return service as T;
        }

        public void RegisterInstance<T>(T instance)
        {
            // Replacing an instance does not call its closing handler. Its type also stays in
            // level0 and level1, so the new instance is not engaged again at a level that has
            // already run.
            if (this.typeRegistry.ContainsKey(typeof(T)))
            {
                this.typeRegistry.Remove(typeof(T));
            }

            this.typeRegistry.Add(typeof(T), instance);
        }

        /// <summary>
        /// Level 1 runs level 0 first, so every IServiceUser gets EngagingServiceHandler before any
        /// gets EngagingViewModelHandler; other levels do nothing. Handlers run while the registry
        /// is being enumerated, and the dictionary throws if a handler registers a service during
        /// that time.
        /// </summary>
        public void Engage(int level)
        {
            switch (level)
            {
                case 0:
                    foreach (KeyValuePair<Type, object> kv in this.typeRegistry)
                    {
                        IServiceUser element = kv.Value as IServiceUser;
                        if (element != null)
                        {
                            if (!this.level0.Contains(kv.Key))
                            {
                                element.EngagingServiceHandler(this);
                                this.level0.Add(kv.Key);
                            }
                        }
                    }

                    break;

                case 1:
                    this.Engage(0);
                    foreach (KeyValuePair<Type, object> kv in this.typeRegistry)
                    {
                        IServiceUser element = kv.Value as IServiceUser;
                        if (element != null)
                        {
                            if (!this.level1.Contains(kv.Key))
                            {
                                element.EngagingViewModelHandler(this);
                                this.level1.Add(kv.Key);
                            }
                        }
                    }

                    break;

                default:
                    break;
            }
        }

        public void Close()
        {
            // Every IServiceUser gets ClosingServiceHandler. A NotImplementedException is ignored,
            // but any other exception ends the loop and leaves the later services unclosed. The
            // registry and the level lists are left unchanged.
            foreach (object kv in this.typeRegistry.Values)
            {
                IServiceUser element = kv as IServiceUser;
                if (element != null)
                {
                    try
                    {
                        element.ClosingServiceHandler();
                    }
                    catch (NotImplementedException)
                    {
                    }
                }
            }
        }
    }
}
