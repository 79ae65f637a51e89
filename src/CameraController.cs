/*
 * Free-fly camera control driven from Update, which does nothing while canMove is false. When
 * enabled it handles, in order, translation along the camera's own axes, a right-drag mouse look,
 * the Shift speed switch, and the R reset. The reset pose is captured once in Start. The three
 * public methods change only the canMove gate, and DisableCameraMovement also releases the cursor.
 */
using UnityEngine;

// 自由相机操作逻辑，挂在主相机上即可使用
public class CameraController : MonoBehaviour
{
    // ===================== 可在Inspector面板调节 =====================
    [Header("Movement Settings")]
    public float moveSpeed = 5f;        // 基础平移速度
    public float fastMoveSpeed = 10f;   // 按住Shift加速后的平移速度
    public float rotateSpeed = 200f;    // 鼠标视角旋转速度（值越大转得越快）

    public bool invertY = false;        // 是否反转Y轴（俯仰反向）
    [Header("Other Settings")]
    public bool canMove = true;         // 是否允许控制相机

    // 运行时内部变量（只读，不用手动赋值）
    private float currentMoveSpeed;
    private Vector3 initialPosition;    // 复位用的初始位置
    private Quaternion initialRotation; // 复位用的初始旋转

    // 游戏开始时执行一次
    void Start()
    {
        // Seeded here because HandleMovement runs before HandleSpeedBoost in each frame, so the
        // first frame needs a speed already set.
        currentMoveSpeed = moveSpeed;
        // 记录相机初始摆放，方便按R快速复位
        initialPosition = transform.position;
        initialRotation = transform.rotation;

        // 初始化鼠标：默认显示光标，右键按住才锁定旋转
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    // 每一帧执行一次，监听键盘/鼠标输入
    void Update()
    {
        // 如果禁止移动，直接跳过
        if (!canMove) return;

        HandleMovement();    // 平移
        HandleRotation();    // 调整视角
        // Because this runs after HandleMovement, pressing or releasing Shift changes the speed
        // from the next frame on; the current frame moves at the previous speed.
        HandleSpeedBoost();  // 检测Shift加速
        HandleReset();       // 检测R键复位
    }

    // 处理相机平移（WASD/方向键、Q下降、E上升）
    void HandleMovement()
    {
        float horizontal = Input.GetAxis("Horizontal");
        float vertical = Input.GetAxis("Vertical");

        float upDownMove = 0;
        // If Q and E are both held, E is checked last and wins, giving +1.
        if (Input.GetKey(KeyCode.Q)) upDownMove = -1;
        if (Input.GetKey(KeyCode.E)) upDownMove = 1;

        // Example: W fully down (vertical 1) at speed 5 with deltaTime 0.02 moves 0.1 units along
        // the camera's local forward, so it follows the current pitch.
        Vector3 translation = new Vector3(horizontal, upDownMove, vertical) * currentMoveSpeed * Time.deltaTime;
        transform.Translate(translation, Space.Self);
    }

    // 处理鼠标视角调整
    void HandleRotation()
    {
        // 鼠标右键按住才旋转视角，松开光标自动释放
        if (Input.GetMouseButton(1))
        {
            // The cursor is locked only while the right button is held; the else branch unlocks it
            // again on every frame without the button.
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;

            float mouseX = Input.GetAxis("Mouse X");
            // Moving the mouse up gives positive Mouse Y, and a positive turn about local right
            // tilts the view down, so it is negated by default to make mouse-up look up.
            float mouseY = Input.GetAxis("Mouse Y") * (invertY ? 1 : -1);

            // Yaw is applied about world up and pitch about local right, so the two never combine
            // into roll.
            transform.Rotate(Vector3.up, mouseX * rotateSpeed * Time.deltaTime, Space.World);
            transform.Rotate(Vector3.right, mouseY * rotateSpeed * Time.deltaTime, Space.Self);
        }
        else
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
    }
// 处理Shift加速
    void HandleSpeedBoost()
    {
        if (Input.GetKey(KeyCode.LeftShift))
        {
            currentMoveSpeed = fastMoveSpeed;
        }
        else
        {
            currentMoveSpeed = moveSpeed;
        }
    }

    // 处理R键复位相机到初始摆放
    void HandleReset()
    {
        if (Input.GetKeyDown(KeyCode.R))
        {
            // Returns to the pose stored in Start, not to where the camera was when control was
            // last enabled.
            transform.position = initialPosition;
            transform.rotation = initialRotation;
        }
    }

    // ===================== 供外部调用的辅助方法 =====================
    // 启用相机移动控制
    public void EnableCameraMovement()
    {
        canMove = true;
    }

    // 禁用相机移动控制，并释放光标
    public void DisableCameraMovement()
    {
        canMove = false;
        // Update stops calling HandleRotation while canMove is false, so the cursor is released
        // here, or a lock taken during a right-drag would stay in place.
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    // 切换相机移动状态
    public void ToggleCameraMovement()
    {
        // Unlike DisableCameraMovement, this only flips the flag and leaves the cursor state as it
        // is.
        canMove = !canMove;
    }
}
