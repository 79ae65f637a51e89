/*
 * Clicking the object toggles its selection and swaps its material between the active and inactive
 * ones. While it is selected, the "Vertical" input axis moves it along world X at moveSpeed units
 * per second.
 */
using UnityEngine;

public class ObjectController : MonoBehaviour
{
    [Header("移动设置")]
    public float moveSpeed = 5f;
    public float xRange = 10f;

    [Header("材质设置")]
    public Material activeMaterial;
    public Material inactiveMaterial;

    private Renderer objRenderer;
    private bool isSelected = false;

    void Start()
    {
        // Without a Renderer on this object, every material change is skipped but selection still
        // works.
        objRenderer = GetComponent<Renderer>();
        if (objRenderer != null && inactiveMaterial != null)
        {
            objRenderer.material = inactiveMaterial;
        }
    }

    void OnMouseDown()
    {
        ToggleSelection();
    }

    void ToggleSelection()
    {
        isSelected = !isSelected;

        if (objRenderer != null)
        {
            objRenderer.material = isSelected ? activeMaterial : inactiveMaterial;
        }

        Debug.Log(gameObject.name + (isSelected ? " 已选中，可移动" : " 已取消选中"));
    }

    void Update()
    {
        if (isSelected)
        {
            HandleMovement();
        }
    }

    void HandleMovement()
    {
        float verticalInput = Input.GetAxis("Vertical");

        if (verticalInput != 0)
        {
            // Scaling by deltaTime makes the speed independent of frame rate: full input at 50 fps
            // moves 1 × 5 × 0.02 = 0.1 units per frame.
            float moveDelta = verticalInput * moveSpeed * Time.deltaTime;
            transform.position += new Vector3(moveDelta, 0, 0);
        }
    }
}
