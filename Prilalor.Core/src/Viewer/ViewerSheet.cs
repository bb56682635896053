namespace Prilalor.Core.Viewer;

/// <summary>
/// Which small sheet the viewer is showing, if any. Only one at a time.
/// </summary>
internal enum ViewerSheet { None, Extend, Animate, EditArea }
