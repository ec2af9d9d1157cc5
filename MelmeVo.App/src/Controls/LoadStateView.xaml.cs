/*
 * Code-behind that only loads the control's XAML content.
 */
using System.Windows.Controls;

namespace MelmeVo.App.Controls;

public partial class LoadStateView : UserControl
{
	public LoadStateView()
	{
		InitializeComponent();
	}
}
