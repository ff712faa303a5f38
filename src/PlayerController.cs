using UnityEngine;

/// <summary>
/// Walks the hero left and right in adventure mode on A/D or the arrow keys. WorldManager turns it on
/// and off; flipX is true while the hero faces left.
/// </summary>
public class PlayerController : MonoBehaviour
{
    [Header("Движение")]
    [Tooltip("Скорость ходьбы (единиц в секунду)")]
    public float moveSpeed = 5f;

    [Header("Компоненты")]
    public SpriteRenderer spriteRenderer;
    public Animator animator;

    private Rigidbody2D rb;
    private float moveInput = 0f;

    void Awake()
    {
        rb = GetComponent<Rigidbody2D>();

        if (spriteRenderer == null)
            spriteRenderer = GetComponent<SpriteRenderer>();
        if (animator == null)
            animator = GetComponent<Animator>();
    }

    void Update()
    {
        moveInput = 0f;
        if (!PauseManager.IsInputBlocked)
        {
            if (Input.GetKey(KeyCode.A) || Input.GetKey(KeyCode.LeftArrow)) moveInput -= 1f;
            if (Input.GetKey(KeyCode.D) || Input.GetKey(KeyCode.RightArrow)) moveInput += 1f;
        }

        // Повернуть героя туда, куда он идет; стоя он смотрит туда же, куда шел
        if (moveInput != 0f && spriteRenderer != null)
        {
            spriteRenderer.flipX = moveInput < 0f;
        }

        if (animator != null)
        {
            animator.SetBool("isWalking", moveInput != 0f);
        }
    }

    void FixedUpdate()
    {
        if (rb != null)
        {
            // Only x is set; the vertical velocity is kept.
            rb.linearVelocity = new Vector2(moveInput * moveSpeed, rb.linearVelocity.y);
        }
    }

    // Остановка при выключении (блокировка движения, диалог)
    void OnDisable()
    {
        moveInput = 0f;

        if (rb != null)
        {
            rb.linearVelocity = new Vector2(0f, rb.linearVelocity.y);
        }

        if (animator != null)
        {
            animator.SetBool("isWalking", false);
        }
    }
}
