/*
 * Moves a camera smoothly toward a target in LateUpdate. Its X is clamped so the view never shows
 * past a LeftWall and a RightWall. The walls are cached per location name read from
 * LocationManager and are searched again when that location changes or a wall goes inactive.
 * SnapToTarget clears that cache and places the camera at once.
 */
using UnityEngine;

public class CameraFollow : MonoBehaviour
{
    public Transform target;
    public float smoothSpeed = 5f;

    [Header("Смещение камеры")]
    public float offsetY = 2f;

    [Header("Блокировка высоты")]
    [Tooltip("Если включить, камера вообще не будет ездить вверх-вниз при ходьбе")]
    public bool lockY = true;

    [Header("Ограничение по стенам (LeftWall / RightWall)")]
    [Tooltip("Дополнительный сдвиг границ внутрь (если нужно остановить камеру чуть раньше или позже стены)")]
    public float wallPadding = 0f;

    private Camera cam;
    private Transform currentLeftWall;
    private Transform currentRightWall;
    private Collider2D leftWallCollider;
    private Collider2D rightWallCollider;
    /// <summary>
    /// Compared each frame with LocationManager's current location, so that a location switch
    /// forces a new wall search.
    /// </summary>
    private string lastCheckedLocation = "";

    private void Awake()
    {
        cam = GetComponent<Camera>();
        if (cam == null)
        {
            cam = Camera.main;
        }
    }

    void LateUpdate() 
    {
        if (target == null) return;

        // Walls are refreshed before clamping, so the clamp always uses bounds for the location
        // active this frame.
        UpdateActiveWalls();

        float newY = lockY ? transform.position.y : target.position.y + offsetY;
        float newX = ClampXByWalls(target.position.x);

        Vector3 targetPosition = new Vector3(newX, newY, transform.position.z);
        // The Lerp factor is smoothSpeed times the frame time. For example, 5 × 0.02 = 0.1 moves
        // the camera 10% of the remaining gap each frame, and Lerp clamps factors above 1 to an
        // instant jump.
        Vector3 smoothedPosition = Vector3.Lerp(transform.position, targetPosition, smoothSpeed * Time.deltaTime);
        // The Lerp starts from the current position, which may lie outside new bounds after a
        // location switch, so the result is clamped again.
        smoothedPosition.x = ClampXByWalls(smoothedPosition.x);

        transform.position = smoothedPosition;
    }

    public void SnapToTarget()
    {
        if (target == null)
        {
            return;
        }

        if (cam == null)
        {
            cam = GetComponent<Camera>();
            if (cam == null)
            {
                cam = Camera.main;
            }
        }

        lastCheckedLocation = "";
        currentLeftWall = null;
        currentRightWall = null;
        UpdateActiveWalls();

        float snappedX = ClampXByWalls(target.position.x);
        // Unlike LateUpdate, Y here is always the target height plus offsetY, even when lockY is
        // set.
        transform.position = new Vector3(snappedX, target.position.y + offsetY, transform.position.z);
    }

    private float ClampXByWalls(float x)
    {
        // Without an orthographic camera and both walls, the view width is unknown, so X passes
        // through unclamped.
        if (cam == null || !cam.orthographic || currentLeftWall == null || currentRightWall == null)
        {
            return x;
        }

        // The inner faces are used when colliders exist: the left wall's right edge and the right
        // wall's left edge. Otherwise the transform positions are used. The swap below tolerates
        // walls placed in reverse.
        float leftWallX = leftWallCollider != null ? leftWallCollider.bounds.max.x : currentLeftWall.position.x;
        float rightWallX = rightWallCollider != null ? rightWallCollider.bounds.min.x : currentRightWall.position.x;
        if (leftWallX > rightWallX)
        {
            float tmp = leftWallX;
            leftWallX = rightWallX;
            rightWallX = tmp;
        }

        // For example, orthographicSize 5 and aspect 16/9 give a half width of about 8.89. With
        // walls at 0 and 30 and no padding, X is kept between 8.89 and 21.11.
        float halfWidth = cam.orthographicSize * cam.aspect;
        float minX = leftWallX + halfWidth + wallPadding;
        float maxX = rightWallX - halfWidth - wallPadding;

        // Если камера шире допустимого диапазона уровня, ставим в середину между стенами
        if (minX > maxX)
        {
            // For example, walls at 0 and 10 give minX 8.89 and maxX 1.11, so the camera sits at
            // 5.
            return (leftWallX + rightWallX) * 0.5f;
        }

        return Mathf.Clamp(x, minX, maxX);
    }

    private void UpdateActiveWalls()
    {
        string currentLocation = LocationManager.Instance != null ? LocationManager.Instance.CurrentLocation : "";

        // Стены для текущей локации уже найдены и активны — ничего не делаем
        if (currentLeftWall != null && currentRightWall != null &&
            currentLeftWall.gameObject.activeInHierarchy &&
            currentRightWall.gameObject.activeInHierarchy &&
            currentLocation == lastCheckedLocation)
        {
            return;
        }

        lastCheckedLocation = currentLocation;
        currentLeftWall = null;
        currentRightWall = null;
        leftWallCollider = null;
        rightWallCollider = null;

        // The current location's root is searched first, including its inactive children, so a
        // same-named wall in another location is not picked up.
        if (LocationManager.Instance != null && !string.IsNullOrEmpty(currentLocation))
        {
            foreach (LocationManager.LocationEntry entry in LocationManager.Instance.locations)
            {
                if (entry == null || entry.name != currentLocation || entry.root == null)
                {
                    continue;
                }

                FindWallsInRoot(entry.root.transform);
                break;
            }
        }

        if (currentLeftWall == null || currentRightWall == null)
        {
            // As a fallback, GameObject.Find returns only active objects. Walls are taken only
            // when both are found.
            GameObject leftWallObj = GameObject.Find("LeftWall");
            GameObject rightWallObj = GameObject.Find("RightWall");
            if (leftWallObj != null && rightWallObj != null)
            {
                currentLeftWall = leftWallObj.transform;
                currentRightWall = rightWallObj.transform;
                leftWallCollider = leftWallObj.GetComponent<Collider2D>();
                rightWallCollider = rightWallObj.GetComponent<Collider2D>();
            }
        }
    }

    private void FindWallsInRoot(Transform root)
    {
        // The search includes the root itself. If several objects share a wall name, the last one
        // visited wins.
        Transform[] allChildren = root.GetComponentsInChildren<Transform>(true);
        foreach (Transform child in allChildren)
        {
            if (child.name == "LeftWall")
            {
                currentLeftWall = child;
                leftWallCollider = child.GetComponent<Collider2D>();
            }
            else if (child.name == "RightWall")
            {
                currentRightWall = child;
                rightWallCollider = child.GetComponent<Collider2D>();
            }
        }
    }
}
