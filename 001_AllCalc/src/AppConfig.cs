/*
 * Data shapes for an application configuration: a version string, a tree of menu entries, and
 * optional defaults for theme, language and window size.
 */
using System.Collections.Generic;

namespace AllCalc
{
    public class AppConfig
    {
        public string version { get; set; }
        public List<MenuItem> menus { get; set; }
        public DefaultSettings? defaultSettings { get; set; }
    }

    /// <summary>
    /// Each entry can hold further entries in children, so the menus form a tree of any depth.
    /// </summary>
    public class MenuItem
    {
        public string name { get; set; }
        public string icon { get; set; }
        public List<MenuItem> children { get; set; }
        public string? file { get; set; }
        public int minWidth { get; set; }
        public int maxWidth { get; set; }
        public int minHeight { get; set; }
        public int maxHeight { get; set; }
    }

    public class DefaultSettings
    {
        public string? theme { get; set; }
        public string? language { get; set; }
        public WindowStyle windowStyle { get; set; }
    }

    public class WindowStyle
    {
        public int defaultWidth { get; set; }
        public int defaultHeight { get; set; }
    }
}
