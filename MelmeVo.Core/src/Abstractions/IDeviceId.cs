/*
 * Supplies the device's unique identifier as a string through Get.
 */
namespace MelmeVo.Core.Abstractions;

/// <summary>设备唯一标识。</summary>
public interface IDeviceId
{
    string Get();
}
