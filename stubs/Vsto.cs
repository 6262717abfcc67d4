// Stand-in for the VSTO runtime (Microsoft.Office.Tools and
// Microsoft.VisualStudio.Tools.Applications.Runtime), which loads an add-in into its Office host.
// It is not a rebuild of VSTO: AddInBase only takes the host's objects from the service provider
// given to its constructor and runs the add-in's lifecycle (initialise, start, shut down) when the
// host asks AddInRuntime to, as the real runtime would.
using System;

namespace Microsoft.Office.Tools
{
    /// <summary>Creates the add-in's host items; the generated code only keeps it in Globals.</summary>
    public class Factory { }

    /// <summary>Cached-data host; an add-in without cached data never gets one.</summary>
    public interface IDataHost
    {
        bool IsCacheInitialized { get; }
        void FillCachedData(object hostObject);
        void StartCaching(object hostObject, string memberName);
        void StopCaching(object hostObject, string memberName);
        bool IsCached(object hostObject, string memberName);
        bool NeedsFill(object hostObject, string memberName);
    }

    public class AddInBase
    {
        private readonly IServiceProvider _serviceProvider;

        public AddInBase(Factory factory, IServiceProvider serviceProvider, string primaryCookie, string identifier)
        {
            _serviceProvider = serviceProvider;
        }

        public event EventHandler Startup;
        public event EventHandler Shutdown;

        protected IDataHost DataHost => null;

        /// <summary>The host object of that type and name, as handed out by the host's service provider.</summary>
        protected T GetHostItem<T>(Type type, string primaryCookie) => (T)_serviceProvider.GetService(type);

        protected virtual void Initialize() { }
        protected virtual void FinishInitialization() { }
        protected virtual void InitializeDataBindings() { }
        protected virtual Microsoft.Office.Core.IRibbonExtensibility CreateRibbonExtensibilityObject() => null;
        protected virtual void OnStartup() => Startup?.Invoke(this, EventArgs.Empty);
        protected virtual void OnShutdown() => Shutdown?.Invoke(this, EventArgs.Empty);
        protected void BeginInit() { }
        protected void EndInit() { }

        internal void RunStartup()
        {
            Initialize();
            InitializeDataBindings();
            FinishInitialization();
        }

        internal Microsoft.Office.Core.IRibbonExtensibility RequestRibbon() => CreateRibbonExtensibilityObject();
        internal void RunShutdown() => OnShutdown();
    }

    /// <summary>What the host does with a loaded add-in: start it, ask for its ribbon, shut it down.</summary>
    public static class AddInRuntime
    {
        public static void Start(AddInBase addIn) => addIn.RunStartup();
        public static Microsoft.Office.Core.IRibbonExtensibility GetRibbon(AddInBase addIn) => addIn.RequestRibbon();
        public static void Stop(AddInBase addIn) => addIn.RunShutdown();
    }
}

namespace Microsoft.VisualStudio.Tools.Applications.Runtime
{
    /// <summary>Marks the add-in's startup class.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class StartupObjectAttribute : Attribute
    {
        public StartupObjectAttribute(int number) { }
    }
}

namespace Microsoft.VisualStudio.Tools.Applications { }
