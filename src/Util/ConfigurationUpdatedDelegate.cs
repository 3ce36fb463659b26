/*
 * Declares delegate types for callbacks that take no arguments, a bool, or a toolstrip item with a
 * bool.
 */
namespace Norvinix.Util {
    internal delegate void ConfigurationUpdated();
    public delegate void EmptyDelegate();
    public delegate void ToolStripItemParamDelegate(System.Windows.Forms.ToolStripItem toolStripItem, bool bValue);
    public delegate void BoolParamDelegate(bool bValue);
}
