/*
 * Plays a one-time Fly animation on an assigned crow object when the player first enters this
 * trigger. It then destroys that object after a delay meant to match the animation length.
 */
using UnityEngine;

public class CrowTrigger : MonoBehaviour
{
    [Tooltip("Объект ворон, на котором висит Animator")]
    public GameObject crowObject;
    
    [Tooltip("Время в секундах до исчезновения ворон (укажи длину анимации)")]
    public float destroyDelay = 2f;

    private bool hasTriggered = false;

    private void OnTriggerEnter2D(Collider2D other)
    {
        if (!hasTriggered && other.CompareTag("Player"))
        {
            // Set before anything else, so later entries do nothing, even after the crow is gone.
            hasTriggered = true;
            
            if (crowObject != null)
            {
                // Просто запускаем анимацию Fly на самом объекте с анимацией
                Animator anim = crowObject.GetComponent<Animator>();
                if (anim != null)
                {
                    anim.SetTrigger("Fly"); 
                }
                
                // Удаляем
                Destroy(crowObject, destroyDelay); 
            }
        }
    }
}
