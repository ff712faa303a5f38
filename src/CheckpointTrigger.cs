/*
 * Reports its checkpointName to the CheckpointManager singleton each time a collider tagged Player
 * enters this trigger.
 */
using UnityEngine;

public class CheckpointTrigger : MonoBehaviour
{
    public string checkpointName = "Loc_5_Half"; 

    private void OnTriggerEnter2D(Collider2D collision)
    {
        if (collision.CompareTag("Player") && CheckpointManager.Instance != null)
        {
            CheckpointManager.Instance.ReachCheckpoint(checkpointName);
        }
    }
}
