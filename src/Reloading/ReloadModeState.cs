/*
 * Keeps two independent values keyed by scene handle. The host value is captured from the request
 * on the first query in a new scene and then held. The client value counts only if it was synced
 * for the same scene.
 */
using System.Diagnostics.CodeAnalysis;

namespace StraftatDeathmatch.Reloading;

// The host setting is latched per loaded scene; clients use only the value synced for the
// current scene.
[SuppressMessage("Maintainability", "CA1508:Avoid dead conditional code", Justification = "Conditional is live across scene loads")]
internal sealed class ReloadModeState
{
    /// <summary>
    /// Sentinel that differs from any real handle stored so far, so the first host query latches.
    /// </summary>
    private const int Never = int.MinValue;

    private int _hostScene = Never;
    private bool _hostEnabled;

    private int _clientScene = Never;
    private bool _clientEnabled;

    public bool HostEnabled(int scene, bool requested)
    {
        if (_hostScene != scene)
        {
            _hostScene = scene;
            _hostEnabled = requested;
        }
        return _hostEnabled;
    }

    public void ApplySynced(int scene, bool enabled)
    {
        _clientScene = scene;
        _clientEnabled = enabled;
    }

    public bool ClientEnabled(int scene)
    {
        return _clientScene == scene && _clientEnabled;
    }
}
