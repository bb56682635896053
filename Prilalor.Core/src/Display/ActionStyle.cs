/*
 * Three styles an action can take: primary, secondary or disabled.
 */
namespace Prilalor.Core.Display;

internal enum ActionStyle
{
    Primary,
    Secondary,
    Disabled,
}
