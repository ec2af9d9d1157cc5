/*
 * Starts the core from a JSON parameter string, reporting failure text through error.
 */
namespace MelmeVo.Core.Abstractions;

public interface ICoreController
{
    bool StartNode(string paramsJson, out string error);
    void Stop();
    bool IsRunning { get; }
    string Version();
}
