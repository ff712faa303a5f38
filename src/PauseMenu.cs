using UnityEngine;

/// <summary>
/// Sits on the pause canvas; SaveSystem calls ResetPause before a load.
/// </summary>
public class PauseMenu : MonoBehaviour
{
    /// <summary>
    /// Ends a pause the way the Resume button does; does nothing when the game is not paused.
    /// </summary>
    public void ResetPause()
    {
        if (PauseManager.isPaused && PauseManager.Instance != null)
        {
            PauseManager.Instance.Resume();
        }
    }
}
