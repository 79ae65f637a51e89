/*
 * Turns a switch into a selectable control that switches on a set of laser objects and lets the
 * mouse wheel move a main laser up or down. When selected, the switch moves the main laser along
 * world Y within a clamped range, and follower transforms move with it by the same offset. The
 * first click selects the switch and turns the lasers on; a second click or Escape only deselects
 * it. The height range can be derived from centimetre measurement values relative to the laser's
 * starting Y. A MichelsonUIHandler is notified once at Start and after every move that actually
 * changes the height.
 */
using UnityEngine;

public class MultiLaserSwitch : MonoBehaviour
{
    [Header("Movement")]
    public float moveSpeed = 0.01f;
    public float minY = 0.5f;
    public float maxY = 2.5f;
    public bool useDiscreteWheelStep = true;
    public float wheelStepY = 0.001f;
    public bool useMeasurementHeightRange = true;
    /// <summary>
    /// The centimetre values describe measurement height; initialMeasurementCenterHeightCm is taken
    /// to match the laser's world Y at the moment it is first cached.
    /// </summary>
    public float initialMeasurementCenterHeightCm = 4.5f;
    public float minMeasurementCenterHeightCm = 2.5f;
    public float maxMeasurementCenterHeightCm = 5f;
    public float unityUnitsPerCm = 0.01f;

    [Header("Adjustment")]
    public bool allowScrollOnlyWhenOn = true;

    [Header("Laser Segments")]
    public GameObject[] allLasers;

    [Header("Height Target")]
    public Transform laserMain;
    public Transform[] followers;

    [Header("Measurement Height Link")]
    public MichelsonUIHandler michelsonUIHandler;

    [Header("Switch Materials")]
    public Renderer switchRenderer;
    public Material activeMat;
    public Material inactiveMat;
    public Material selectedMat;

    /// <summary>
    /// Only the first click sets this to true, and nothing in this class clears it, so the lasers
    /// stay on after the switch is deselected.
    /// </summary>
    private bool isOn = false;
    private bool isSelected = false;
    private float laserBaseWorldY;
    private bool hasLaserBaseWorldY;

    void Start()
    {
        CacheLaserHeightBase();
        ResolveMichelsonUIHandler();
        SetLasersActive(false);
        ApplySwitchMaterial();
        NotifyMeasurementHeightChanged();
    }

    void OnMouseDown()
    {
        if (!isSelected)
        {
            isSelected = true;
            if (!isOn)
            {
                isOn = true;
                SetLasersActive(true);
            }
        }
        else
        {
            isSelected = false;
        }

        ApplySwitchMaterial();
    }

    void Update()
    {
        // Escape only leaves adjustment mode; the lasers keep their current on state.
        if (Input.GetKeyDown(KeyCode.Escape) && isSelected)
        {
            isSelected = false;
            ApplySwitchMaterial();
            Debug.Log("Exit laser height adjustment");
            return;
        }

        if (!isSelected)
        {
            return;
        }

        if (allowScrollOnlyWhenOn && !isOn)
        {
            return;
        }

        float scrollInput = Input.GetAxis("Mouse ScrollWheel");
        if (Mathf.Abs(scrollInput) > 0.0001f)
        {
            // In discrete mode each wheel event moves exactly wheelStepY whatever its magnitude: a
            // scroll of 0.1 or 0.5 both give +0.001. In continuous mode the step scales with the
            // input instead: a scroll of 0.1 times moveSpeed 0.01 gives 0.001.
            float delta = useDiscreteWheelStep ? Mathf.Sign(scrollInput) * wheelStepY : scrollInput * moveSpeed;
            MoveLaser(delta);
        }
    }

    void CacheLaserHeightBase()
    {
        // The flag makes the base Y captured only once. MoveLaser calls this again so that a
        // laserMain assigned after Start still gets a base and a range.
        if (laserMain == null || hasLaserBaseWorldY)
        {
            return;
        }

        laserBaseWorldY = laserMain.position.y;
        hasLaserBaseWorldY = true;

        if (useMeasurementHeightRange)
        {
            // The Max keeps the scale from being zero or negative, which would collapse or invert
            // the range.
            float unitsPerCm = Mathf.Max(0.000001f, unityUnitsPerCm);
            // Example: base Y 1.0 with 0.01 units per cm gives minY = 1.0 + (2.5 − 4.5) × 0.01 =
            // 0.98 and maxY = 1.0 + (5 − 4.5) × 0.01 = 1.005.
            minY = laserBaseWorldY + (minMeasurementCenterHeightCm - initialMeasurementCenterHeightCm) * unitsPerCm;
            maxY = laserBaseWorldY + (maxMeasurementCenterHeightCm - initialMeasurementCenterHeightCm) * unitsPerCm;
        }
    }

    void ResolveMichelsonUIHandler()
    {
        if (michelsonUIHandler == null)
        {
            michelsonUIHandler = FindObjectOfType<MichelsonUIHandler>();
        }
    }

    void NotifyMeasurementHeightChanged()
    {
        ResolveMichelsonUIHandler();
        if (michelsonUIHandler != null)
        {
            michelsonUIHandler.OnExternalMeasurementHeightChanged();
        }
    }

    void SetLasersActive(bool state)
    {
        if (allLasers == null)
        {
            return;
        }

        foreach (GameObject laser in allLasers)
        {
            if (laser != null)
            {
                laser.SetActive(state);
            }
        }
    }

    void MoveLaser(float delta)
    {
        if (laserMain == null)
        {
            return;
        }

        CacheLaserHeightBase();

        Vector3 previousPosition = laserMain.position;
        Vector3 newPos = laserMain.position;
        newPos.y = Mathf.Clamp(newPos.y + delta, minY, maxY);
        laserMain.position = newPos;

        // At a limit the clamp leaves Y unchanged, so followers are not moved and no notification
        // is sent.
        if (Mathf.Approximately(laserMain.position.y, previousPosition.y))
        {
            return;
        }

        // Followers use the clamped displacement rather than the requested delta, so they stay in
        // step with laserMain when a move is cut short at a limit.
        Vector3 actualDelta = laserMain.position - previousPosition;
        if (followers != null)
        {
            foreach (Transform follower in followers)
            {
                if (follower != null)
                {
                    follower.position += actualDelta;
                }
            }
        }

        NotifyMeasurementHeightChanged();
    }

    void ApplySwitchMaterial()
    {
        if (switchRenderer == null)
        {
            return;
        }

        // When selected, the switch falls back to activeMat if there is no selectedMat. When
        // deselected with no inactiveMat, the current material is left unchanged.
        if (isSelected)
        {
            if (selectedMat != null)
            {
                switchRenderer.material = selectedMat;
            }
            else if (activeMat != null)
            {
                switchRenderer.material = activeMat;
            }
        }
        else if (inactiveMat != null)
        {
            switchRenderer.material = inactiveMat;
        }
    }
}
