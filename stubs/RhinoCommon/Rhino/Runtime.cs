// Stands in for RhinoCommon: host facts, the notification centre and appearance settings
// (Rhino.Runtime, Rhino.Runtime.Notifications, Rhino.ApplicationSettings).
using System.Collections;
using System.Drawing;

namespace Rhino.Runtime
{
    public static class HostUtils
    {
        /// <summary>Dark mode when RHINO_STANDIN_DARK is set to 1.</summary>
        public static bool RunningInDarkMode => Environment.GetEnvironmentVariable("RHINO_STANDIN_DARK") == "1";
        public static bool RunningOnOSX => Environment.OSVersion.Platform == PlatformID.MacOSX;
        public static bool RunningOnWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;
        public static bool RunningInMono => Type.GetType("Mono.Runtime") is not null;
    }
}

namespace Rhino.Runtime.Notifications
{
    public enum ButtonType
    {
        Confirm = 0,
        Cancel = 1,
        Alternate = 2,
    }

    public class Notification
    {
        public enum Severity
        {
            Informational = 0,
            Low = 1,
            Moderate = 2,
            High = 3,
            Critical = 4,
        }

        public string? Title { get; set; }
        public string? Description { get; set; }
        public string? Message { get; set; }
        public Severity SeverityLevel { get; set; }
        public string? ConfirmButtonTitle { get; set; }
        public string? CancelButtonTitle { get; set; }
        public string? AlternateButtonTitle { get; set; }
        public Action<ButtonType>? ButtonClicked { get; set; }
        public bool IsRead { get; set; }

        /// <summary>What a click on one of its buttons does.</summary>
        public void Click(ButtonType button) => ButtonClicked?.Invoke(button);
    }

    public class NotificationCollection : IEnumerable<Notification>
    {
        private readonly List<Notification> _items = [];

        public int Count => _items.Count;

        public Notification this[int index] => _items[index];

        public void Add(Notification notification)
        {
            _items.Add(notification);
            RhinoApp.WriteLine($"[notification] {notification.Title}: {notification.Description}");
        }

        public bool Remove(Notification notification) => _items.Remove(notification);

        public bool Contains(Notification notification) => _items.Contains(notification);

        public IEnumerator<Notification> GetEnumerator() => _items.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class NotificationCenter
    {
        public static NotificationCollection Notifications { get; } = new();
    }
}

namespace Rhino.ApplicationSettings
{
    public enum PaintColor
    {
        NormalStart = 0,
        NormalEnd = 1,
        NormalBorder = 2,
        HotStart = 3,
        HotEnd = 4,
        HotBorder = 5,
        PressedStart = 6,
        PressedEnd = 7,
        PressedBorder = 8,
        TextEnabled = 9,
        TextDisabled = 10,
        MouseOverControlStart = 11,
        MouseOverControlEnd = 12,
        MouseOverControlBorder = 13,
        ActiveCaption = 14,
        InactiveCaption = 15,
        PanelBackground = 16,
        ActiveViewportTitle = 17,
        InactiveViewportTitle = 18,
    }

    public static class AppearanceSettings
    {
        private static readonly Dictionary<PaintColor, Color> Colors = [];

        /// <summary>
        /// In this stub, a colour not set in this session comes from a fixed value, light or dark
        /// according to RunningInDarkMode, unlike Rhino, which returns the colours from its
        /// appearance options.
        /// </summary>
        public static Color GetPaintColor(PaintColor whichColor)
            => Colors.TryGetValue(whichColor, out var color) ? color
                : whichColor switch
                {
                    PaintColor.PanelBackground => Runtime.HostUtils.RunningInDarkMode ? Color.FromArgb(50, 50, 50) : Color.FromArgb(240, 240, 240),
                    PaintColor.TextEnabled => Runtime.HostUtils.RunningInDarkMode ? Color.White : Color.Black,
                    PaintColor.TextDisabled => Color.Gray,
                    _ => Color.FromArgb(220, 220, 220),
                };

        public static void SetPaintColor(PaintColor whichColor, Color c)
        {
            Colors[whichColor] = c;
            StandIn.Host.SettingsChanged();
        }
    }
}
