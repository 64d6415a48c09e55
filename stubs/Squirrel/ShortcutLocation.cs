// Stand-in for Squirrel (not served): where an installed app's shortcut goes.
namespace Squirrel
{
    public enum ShortcutLocation
    {
        StartMenu
    }
}
