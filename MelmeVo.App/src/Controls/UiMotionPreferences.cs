using System.Windows;

namespace MelmeVo.App.Controls;

/// <summary>
/// Decorative motion follows the Windows "show animations" setting, the same property the loading
/// view listens to for changes.
/// </summary>
public static class UiMotionPreferences
{
	public static bool ReadAnimationsEnabled() => SystemParameters.ClientAreaAnimation;
}
