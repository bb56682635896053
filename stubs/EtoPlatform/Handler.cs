// Stands in for the Eto platform that Rhino supplies to plug-ins: how a handler is made.
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Castle.DynamicProxy;

namespace Eto.StandIn;

/// <summary>Every stand-in handler also answers this, so the inspector can reach what is behind a widget.</summary>
public interface IStandInHandler
{
    Handler Behaviour { get; }
}

/// <summary>
/// One Eto handler. A proxy implements the widget's IHandler interface; a call goes to the
/// public member of the same name and parameters here (or in a subclass), else a property
/// keeps what was set in <see cref="Values"/> and a method does nothing and returns a default.
/// </summary>
public class Handler : IInterceptor, IStandInHandler
{
    static readonly ProxyGenerator Generator = new();
    static readonly ConcurrentDictionary<(Type, MethodInfo), MethodInfo?> Own = new();

    public Dictionary<string, object?> Values { get; protected set; } = new();

    public Widget Widget { get; set; }

    public string ID { get; set; }

    public Handler Behaviour => this;

    /// <summary>What Widget.ControlObject hands out: the drawing handlers give their System.Drawing object.</summary>
    public virtual object ControlObject => this;

    /// <summary>Makes a proxy for a handler interface, backed by the behaviour class chosen for it.</summary>
    public static object Create(Type handlerType)
    {
        var behaviour = (Handler)Activator.CreateInstance(Behaviours.For(handlerType));
        return Generator.CreateInterfaceProxyWithoutTarget(handlerType, [typeof(IStandInHandler), typeof(IControlObjectSource)], behaviour);
    }

    public static T Create<T>() => (T)Create(typeof(T));

    /// <summary>The behaviour behind a widget made by this platform, or null.</summary>
    public static Handler? Of(object? widget) => ((widget as Widget)?.Handler ?? widget) is IStandInHandler h ? h.Behaviour : null;

    /// <summary>The widget's own callback interface, through which its events are raised.</summary>
    public T Callback<T>() where T : class => (T)((ICallbackSource)Widget).Callback;

    public virtual void Initialize() { }

    public void HandleEvent(string id, bool defaultEvent) { }

    public void UnhandleEvent(string id) { }

    public void Dispose() => Dispose(true);

    protected virtual void Dispose(bool disposing) { }

    public T Get<T>(string name, T fallback = default!) => Values.TryGetValue(name, out var v) && v is T t ? t : fallback;

    /// <summary>Keeps a value; true when it changed, so a subclass raises the matching event.</summary>
    public bool Set<T>(string name, T value)
    {
        if (Values.TryGetValue(name, out var old) && Equals(old, value)) return false;
        Values[name] = value;
        return true;
    }

    public void Intercept(IInvocation call)
    {
        var method = call.Method;
        var own = Own.GetOrAdd((GetType(), method), key => FindOwn(key.Item1, key.Item2));
        if (own != null)
        {
            try { call.ReturnValue = own.Invoke(this, call.Arguments); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
            return;
        }
        var args = call.Arguments;
        if (method.IsSpecialName && method.Name.StartsWith("get_") && args.Length == 0)
            call.ReturnValue = Values.TryGetValue(method.Name.Substring(4), out var v) ? v : Default(method.Name.Substring(4), method.ReturnType);
        else if (method.IsSpecialName && method.Name.StartsWith("set_") && args.Length == 1)
            Values[method.Name.Substring(4)] = args[0];
        else
            call.ReturnValue = Default(method.Name, method.ReturnType);
    }

    static MethodInfo? FindOwn(Type type, MethodInfo method)
    {
        var types = method.GetParameters().Select(p => p.ParameterType).ToArray();
        var found = type.GetMethod(method.Name, BindingFlags.Public | BindingFlags.Instance, null, types, null);
        return found != null && method.ReturnType.IsAssignableFrom(found.ReturnType) ? found : null;
    }

    static object? Default(string name, Type type)
    {
        if (type == typeof(void)) return null;
        if (type == typeof(bool)) return name is "Enabled" or "Visible";
        if (type == typeof(string)) return name == "Text" ? "" : null;
        if (type.IsValueType) return Activator.CreateInstance(type);
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>))
            return Array.CreateInstance(type.GetGenericArguments()[0], 0);
        if (type.IsArray) return Array.CreateInstance(type.GetElementType(), 0);
        return null;
    }
}

/// <summary>Which behaviour class backs which Eto handler interface.</summary>
static class Behaviours
{
    // Keyed by the widget type that declares the interface; the nearest base class with an entry wins.
    static readonly Dictionary<Type, Type> ByWidget = new()
    {
        [typeof(Forms.Application)] = typeof(ApplicationHandler),
        [typeof(Forms.Control)] = typeof(ControlHandler),
        [typeof(Forms.TextControl)] = typeof(TextHandler),
        [typeof(Forms.ListControl)] = typeof(ListHandler),
        [typeof(Forms.CheckBox)] = typeof(CheckBoxHandler),
        [typeof(Forms.Slider)] = typeof(SliderHandler),
        [typeof(Forms.Expander)] = typeof(ExpanderHandler),
        [typeof(Forms.SegmentedButton)] = typeof(SegmentedHandler),
        [typeof(Forms.SegmentedItem)] = typeof(SegmentedItemHandler),
        [typeof(Forms.Window)] = typeof(WindowHandler),
        [typeof(Forms.Dialog)] = typeof(DialogHandler),
        [typeof(Forms.FileDialog)] = typeof(FileDialogHandler),
        [typeof(Forms.CommonDialog)] = typeof(CommonDialogHandler),
        [typeof(Forms.ContextMenu)] = typeof(ContextMenuHandler),
        [typeof(Forms.CheckMenuItem)] = typeof(CheckMenuItemHandler),
        [typeof(Forms.UITimer)] = typeof(TimerHandler),
        [typeof(Forms.Clipboard)] = typeof(ClipboardHandler),
        [typeof(Forms.Screen)] = typeof(ScreenHandler),
        [typeof(Threading.Thread)] = typeof(ThreadHandler),
        [typeof(Drawing.SystemColors)] = typeof(SystemColorsHandler),
        [typeof(Drawing.Graphics)] = typeof(GraphicsHandler),
        [typeof(Drawing.Bitmap)] = typeof(BitmapHandler),
        [typeof(Drawing.Font)] = typeof(FontHandler),
        [typeof(Drawing.FormattedText)] = typeof(FormattedTextHandler),
        [typeof(Drawing.Pen)] = typeof(PenHandler),
        [typeof(Drawing.SolidBrush)] = typeof(SolidBrushHandler),
        [typeof(Drawing.LinearGradientBrush)] = typeof(LinearGradientHandler),
        [typeof(Drawing.GraphicsPath)] = typeof(PathHandler),
        [typeof(Drawing.Matrix)] = typeof(MatrixHandler),
    };

    public static Type For(Type handlerType)
    {
        if (handlerType == typeof(Forms.Screen.IScreensHandler)) return typeof(ScreensHandler);
        for (var t = handlerType.DeclaringType; t != null; t = t.BaseType)
            if (ByWidget.TryGetValue(t, out var behaviour)) return behaviour;
        return typeof(Handler);
    }
}
