using System.Windows.Controls;

namespace SaveToJaldaLin.Controls;

/// <summary>
/// A small button showing a symbol as its content.
/// </summary>
public class IconButton : Button
{
}
