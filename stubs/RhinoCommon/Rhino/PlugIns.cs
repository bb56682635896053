// Stands in for RhinoCommon: plug-ins (Rhino.PlugIns) and commands (Rhino.Commands).
using System.Reflection;
using Rhino.StandIn;

namespace Rhino.PlugIns
{
    public enum PlugInLoadTime
    {
        Disabled = 0,
        AtStartup = 1,
        WhenNeeded = 2,
        WhenNeededIgnoreDockingBars = 6,
        WhenNeededOrOptionsDialog = 10,
        WhenNeededOrTabbedDockBar = 18,
    }

    public enum LoadReturnCode
    {
        Success = 1,
        ErrorShowDialog = 0,
        ErrorNoDialog = -1,
    }

    public abstract class PlugIn
    {
        private PersistentSettings? _settings;
        private bool? _loaded;

        public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;

        public string Name => GetType().Assembly.GetName().Name ?? GetType().Name;

        public Guid Id => GetType().Assembly.GetCustomAttribute<System.Runtime.InteropServices.GuidAttribute>() is { } guid
            ? new Guid(guid.Value) : GetType().GUID;

        public Assembly Assembly => GetType().Assembly;

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        protected virtual void OnShutdown() { }

        /// <summary>The plug-in's settings, read from its file in the host's settings folder the first time.</summary>
        public PersistentSettings Settings
        {
            get
            {
                if (_settings is not null) return _settings;
                _settings = new PersistentSettings();
                if (SettingsPath is { } path) _settings.Load(path);
                return _settings;
            }
        }

        public void SaveSettings()
        {
            if (SettingsPath is { } path) Settings.Save(path);
        }

        private string? SettingsPath => Host.SettingsFolder is { } folder ? System.IO.Path.Combine(folder, Name + ".settings") : null;

        public bool IsLoaded => _loaded == true;

        /// <summary>Rhino's load path: OnLoad once; a failure is said on the command line.</summary>
        internal bool EnsureLoaded()
        {
            if (_loaded is { } done) return done;
            var message = "";
            LoadReturnCode code;
            try
            {
                code = OnLoad(ref message);
            }
            catch (Exception e)
            {
                code = LoadReturnCode.ErrorShowDialog;
                message = e.ToString();
            }
            _loaded = code == LoadReturnCode.Success;
            // In this stub, every load failure is only written to the command line, including
            // ErrorShowDialog, unlike Rhino, which also shows an error dialog for that code.
            if (_loaded == false) RhinoApp.WriteLine($"Unable to load {Name} plug-in: {(message.Length > 0 ? message : "initialization failed")}");
            return _loaded.Value;
        }

        internal void Shutdown()
        {
            if (_loaded != true) return;
            try { OnShutdown(); } catch (Exception e) { RhinoApp.WriteLine($"{Name}: {e.Message}"); }
        }
    }
}

namespace Rhino.Commands
{
    public enum Result
    {
        Success = 0,
        Cancel = 1,
        Nothing = 2,
        Failure = 3,
        UnknownCommand = 4,
        CancelModelessDialog = 5,
        ExitRhino = 0x0FFFFFFF,
    }

    public enum RunMode
    {
        Interactive = 0,
        Scripted = 1,
    }

    [Flags]
    public enum Style
    {
        None = 0,
        Hidden = 1,
        ScriptRunner = 2,
        Transparent = 4,
        DoNotRepeat = 8,
        NotUndoable = 16,
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CommandStyleAttribute : Attribute
    {
        public CommandStyleAttribute(Style styles) => Styles = styles;
        public Style Styles { get; }
    }

    public abstract class Command
    {
        private static int _running;

        public abstract string EnglishName { get; }
        public virtual string LocalName => EnglishName;
        public Guid Id => GetType().GUID;
        public PlugIns.PlugIn? PlugIn { get; internal set; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        protected virtual string CommandContextHelpUrl => "";

        internal string HelpUrl => CommandContextHelpUrl;

        /// <summary>True while any command is running; the stand-in's own marked <see cref="NoCommandAttribute"/> do not count.</summary>
        public static bool InCommand() => Volatile.Read(ref _running) > 0;

        /// <summary>Loads the command's plug-in when it was waiting to be needed, then runs the command.</summary>
        internal Result Execute(RhinoDoc doc, RunMode mode)
        {
            if (PlugIn is { } plugIn && !plugIn.EnsureLoaded()) return Result.Failure;
            var counts = !GetType().IsDefined(typeof(NoCommandAttribute), false);
            if (counts) Interlocked.Increment(ref _running);
            try
            {
                return RunCommand(doc, mode);
            }
            finally
            {
                if (counts) Interlocked.Decrement(ref _running);
            }
        }
    }
}
