// Stand-in for MaterialDesignThemes.Wpf.Underline (the package is not served here). It is the
// template part "Underline" that InputUnderlineAssist sizes: a plain line under an input box.
using System.Windows.Controls;

namespace MaterialDesignThemes.Wpf;

public class Underline : Control
{
}
