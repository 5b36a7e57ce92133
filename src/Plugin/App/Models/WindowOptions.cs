/*
 * Struct carrying a window's open kind.
 */
using Plugin.App.Enums;

namespace Plugin.App.Models
{
    public struct WindowOptions
    {
        public OpenKind OpenKind { get; set; }
    }
}
