using System.Windows.Controls;

namespace SaveToJaldaLin.Controls;

/// <summary>
/// A titled area that holds the fields of one form.
/// </summary>
public class Form : HeaderedContentControl
{
}
