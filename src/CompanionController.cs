using UnityEngine;

/// <summary>
/// Walks after the target along x only, with hysteresis: it starts when further than
/// startFollowDistance and stops within stopDistance.
/// </summary>
public class CompanionController : MonoBehaviour
{
    [Header("За кем следовать")]
    public Transform target;              // Дмитрий (Player)

    [Header("Настройки следования")]
    public float speed = 2.5f;            // Скорость напарника
    [Tooltip("Дистанция, на которую Дмитрий должен отойти, чтобы Миша начал идти")]
    public float startFollowDistance = 10f; 
    [Tooltip("Дистанция, на которой Миша останавливается рядом с Дмитрием")]
    public float stopDistance = 8f;       

    [Header("Компоненты")]
    public SpriteRenderer spriteRenderer; 
    public Animator animator;             

    private Rigidbody2D rb;
    private bool isFollowing = false;
    private Vector3 lastPosition;

    // Вызывается сразу при инициализации объекта
    void Awake()
    {
        // Rigidbody2D is optional; without it FixedUpdate moves the transform directly.
        rb = GetComponent<Rigidbody2D>();
        
        if (spriteRenderer == null)
            spriteRenderer = GetComponent<SpriteRenderer>();
        if (animator == null)
            animator = GetComponent<Animator>();
    }

    void Start()
    {
        lastPosition = transform.position;
    }

    // ВАЖНО: Сброс состояния при выключении (например, когда Миша уводит луну)
    void OnDisable()
    {
        isFollowing = false;
        
        if (rb != null)
        {
            // Полностью гасим горизонтальную скорость физически
            rb.linearVelocity = new Vector2(0f, rb.linearVelocity.y);
        }
        
        // Выключаем анимацию ходьбы
        if (animator != null)
        {
            animator.SetBool("isWalking", false);
        }
    }

    void Update()
    {
        if (target == null) return;

        // 1. Считаем горизонтальную дистанцию
        float horizontalDistance = Mathf.Abs(target.position.x - transform.position.x);

        // 2. Логика начала/окончания следования
        if (!isFollowing && horizontalDistance > startFollowDistance)
        {
            // startFollowDistance must stay above stopDistance, here 10 against 8. If they were
            // equal or reversed, the companion would start and stop on alternating frames.
            isFollowing = true;
        }
        else if (isFollowing && horizontalDistance <= stopDistance)
        {
            isFollowing = false;
        }

        // 3. Поворот спрайта
        if (isFollowing && spriteRenderer != null)
        {
            // Mathf.Sign returns 1 for 0, so a target at the same x counts as being on the right.
            float directionSign = Mathf.Sign(target.position.x - transform.position.x);
            // Если цель справа (direction > 0), flipX = false. Иначе true.
            spriteRenderer.flipX = (directionSign < 0);
        }

        // 4. Анимация ходьбы синхронизирована со скоростью
        if (animator != null)
        {
            // Если у объекта есть Rigidbody, точнее брать его фактическую скорость
            bool isMoving = (rb != null) ? Mathf.Abs(rb.linearVelocity.x) > 0.1f : isFollowing;
            animator.SetBool("isWalking", isMoving);
        }
    }

    // Используем FixedUpdate, так как Миша обладает Rigidbody2D и коллайдером для картона
    void FixedUpdate()
    {
        if (target == null) return;

        // Читаем, с какой стороны цель
        float directionSign = Mathf.Sign(target.position.x - transform.position.x);

        float xVelocity = 0f;

        // Если включен флаг следования, рассчитываем скорость в сторону цели
        if (isFollowing)
        {
            xVelocity = directionSign * speed;
        }
        else
        {
            xVelocity = 0f;
        }

        // Применяем скорость через физику
        if (rb != null)
        {
            // Only x is set; the vertical velocity, such as gravity, is kept.
            rb.linearVelocity = new Vector2(xVelocity, rb.linearVelocity.y);
        }
        else
        {
            // Падение на случай, если на объекте почему-то нет Rigidbody
            transform.position += new Vector3(xVelocity * Time.fixedDeltaTime, 0f, 0f);
        }
    }

    // Метод для мгновенного телепорта к Дмитрию (полезно при сохранениях/загрузках)
    public void SnapBehindTarget()
    {
        if (target == null) return;

        float facingSign = -1f; // По умолчанию спрайт смотрит влево
        SpriteRenderer playerSR = target.GetComponent<SpriteRenderer>();
        if (playerSR != null)
        {
            // flipX on the player means facing left, so the companion is placed by stopDistance on
            // the side the player turns his back to.
            facingSign = playerSR.flipX ? 1f : -1f;
        }

        // Миша встает на расстоянии stopDistance в сторону facingSign.
        transform.position = new Vector3(
            target.position.x + (facingSign * stopDistance),
            target.position.y,
            transform.position.z
        );

        // Миша смотрит в ту же сторону, что и Дмитрий
        if (spriteRenderer != null && playerSR != null)
        {
            spriteRenderer.flipX = playerSR.flipX;
        }

        // Сбрасываем состояния
        isFollowing = false;
        if (animator != null)
        {
            animator.SetBool("isWalking", false);
        }
        
        // lastPosition is only set in this file and never read here.
        lastPosition = transform.position;
    }
}
