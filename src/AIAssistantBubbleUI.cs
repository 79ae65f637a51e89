/*
 * Shows a scrolling chat panel in which a student's questions are sent as JSON by POST to a local
 * HTTP endpoint, with the replies shown as rounded speech bubbles built at runtime. Start sets up
 * the scroll view and content layout, binds the buttons, then clears the chat down to a welcome
 * bubble. Typed and quick-button questions both pass through AskQuestion, which starts a request
 * coroutine only while the shared isWaiting flag is false. The coroutine adds the user bubble and
 * a placeholder row, waits for the response frame by frame, then swaps the placeholder for the
 * answer or an error bubble. AddMessage builds every bubble row and schedules a scroll to the
 * bottom.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using TMPro;
using System;
using System.Collections;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

public class AIAssistantBubbleUI : MonoBehaviour
{
    /// <summary>
    /// The only endpoint used; NormalizeServerUrl copies it over serverUrl, so a different value
    /// set in the Inspector is logged and discarded.
    /// </summary>
    private const string FixedServerUrl = "http://127.0.0.1:5050/ask";
    private const string BackendStartHint = "请先启动 MichelsonCentralServer.py 后端服务";

    [Header("AI 后端地址")]
    public string serverUrl = FixedServerUrl;

    /// <summary>
    /// One client is shared by every instance for the lifetime of the type. It has a 120-second
    /// timeout, and when built with the first handler it has the proxy disabled, so loopback
    /// requests go straight to the local port.
    /// </summary>
    private static readonly HttpClient AiHttpClient = CreateAiHttpClient();

    [Header("输入框")]
    public TMP_InputField questionInput;

    [Header("聊天滚动视图")]
    public ScrollRect chatScrollRect;
    [Header("消息 Content")]
    public RectTransform messageContent;

    [Header("按钮")]
    public Button sendButton;
    public Button clearButton;

    [Header("快捷问题按钮")]
    public Button questionButton1;
    public Button questionButton2;
    public Button questionButton3;
    public Button questionButton4;
    public Button questionButton5;

    [Header("快捷问题文本")]
    public string quickQuestion1 = "干涉仪结构是什么?";
    public string quickQuestion2 = "如何消除空程差?";
    public string quickQuestion3 = "波长如何计算?";
    public string quickQuestion4 = "如何完成三点校准?";
    public string quickQuestion5 = "什么是回程差?";

    [Header("中文字体")]
    public TMP_FontAsset chineseFont;

    [Header("气泡尺寸")]
    public float maxBubbleWidth = 760f;
    public float minBubbleWidth = 160f;
    public int messageFontSize = 22;

    [Header("思考中气泡宽度")]
    public float thinkingBubbleWidth = 220f;

    [Header("气泡圆角边框")]
    public int bubbleRadius = 24;
    public int bubbleBorderWidth = 2;
    public Color bubbleBorderColor = new Color(0.2f, 0.75f, 1f, 0.75f);

    [Header("聊天区域边距")]
    public int contentPaddingLeft = 8;
    public int contentPaddingRight = 28;
    public int contentPaddingTop = 18;
    public int contentPaddingBottom = 18;
    public float rowSpacing = 14f;

    [Header("气泡内边距")]
    public int bubblePaddingLeft = 18;
    public int bubblePaddingRight = 18;
    public int bubblePaddingTop = 12;
    public int bubblePaddingBottom = 12;

    [Header("气泡颜色")]
    public Color userBubbleColor = new Color(0.02f, 0.32f, 0.62f, 0.95f);
    public Color aiBubbleColor = new Color(0.03f, 0.13f, 0.23f, 0.95f);
    public Color systemBubbleColor = new Color(0.22f, 0.22f, 0.22f, 0.9f);

    [Header("文字颜色")]
    public Color userTextColor = Color.white;
    public Color aiTextColor = Color.white;
    public Color systemTextColor = Color.white;

    [Header("欢迎语")]
    [TextArea(2, 5)]
    public string welcomeText = "你好, 我可以帮助你理解迈克尔逊干涉仪的实验原理, 仪器操作, 条纹观察和数据处理方法。";

    /// <summary>
    /// isWaiting is set at the start of a request coroutine and cleared at its end, so at most one
    /// question is in flight. thinkingRow keeps the placeholder row so RemoveThinkingBubble can
    /// destroy it once the reply arrives.
    /// </summary>
    private bool isWaiting = false;
    private GameObject thinkingRow;

    /// <summary>
    /// Tries a handler with UseProxy off first. If building that client throws, it logs a warning
    /// and returns a client with the default handler and the same 120-second timeout, so the static
    /// field is never left unset.
    /// </summary>
    private static HttpClient CreateAiHttpClient()
    {
        try
        {
            HttpClientHandler handler = new HttpClientHandler
            {
                UseProxy = false
            };

            HttpClient client = new HttpClient(handler);
            client.Timeout = TimeSpan.FromSeconds(120d);
            return client;
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogWarning("[AI] Direct HttpClient initialization failed, fallback to default handler: " + ex.Message);

            HttpClient fallback = new HttpClient();
            fallback.Timeout = TimeSpan.FromSeconds(120d);
            return fallback;
        }
    }

    /// <summary>
    /// JsonUtility serializes the public field, so the request body is {"question":"..."} and the
    /// field name becomes the JSON key.
    /// </summary>
    [Serializable]
    public class AskRequest
    {
        public string question;
    }

    /// <summary>
    /// JsonUtility fills answer from the "answer" key. If that key is missing, answer stays null,
    /// which the callers treat as an empty reply.
    /// </summary>
    [Serializable]
    public class AskResponse
    {
        public string answer;
    }

    /// <summary>
    /// Runs before Start, so serverUrl is already forced to the fixed endpoint before any request
    /// can be made.
    /// </summary>
    void Awake()
    {
        NormalizeServerUrl();
    }

    /// <summary>
    /// If messageContent is unassigned, it falls back to the scroll rect's content. This must
    /// happen before the setup calls, and ClearChat comes last because it needs messageContent in
    /// order to add the welcome bubble.
    /// </summary>
    void Start()
    {
        if (chatScrollRect != null && messageContent == null)
        {
            messageContent = chatScrollRect.content;
        }

        SetupScrollView();
        SetupContentLayout();
        BindButtons();
        ClearChat();
    }

    /// <summary>
    /// Logs the overridden value only when it differs, then always overwrites it. It is called
    /// again at the start of each request coroutine.
    /// </summary>
    void NormalizeServerUrl()
    {
        if (serverUrl != FixedServerUrl)
        {
            UnityEngine.Debug.LogWarning("[AI] Inspector 中的 serverUrl 已被统一为 " + FixedServerUrl + ", 原值: " + serverUrl);
        }

        serverUrl = FixedServerUrl;
    }

    /// <summary>
    /// Vertical scrolling only. Clamped movement stops dragging past the first or last message.
    /// </summary>
    void SetupScrollView()
    {
        if (chatScrollRect == null)
        {
            return;
        }

        chatScrollRect.horizontal = false;
        chatScrollRect.vertical = true;
        chatScrollRect.movementType = ScrollRect.MovementType.Clamped;

        if (messageContent != null)
        {
            chatScrollRect.content = messageContent;
        }
    }

    /// <summary>
    /// Anchors the content to the top edge and stretches it across, with the pivot at the top, so
    /// added rows grow the content downward. Zeroing the horizontal offsets makes it exactly as
    /// wide as its parent.
    /// </summary>
    void SetupContentLayout()
    {
        if (messageContent == null)
        {
            return;
        }

        messageContent.anchorMin = new Vector2(0f, 1f);
        messageContent.anchorMax = new Vector2(1f, 1f);
        messageContent.pivot = new Vector2(0.5f, 1f);

        Vector2 offsetMin = messageContent.offsetMin;
        Vector2 offsetMax = messageContent.offsetMax;
        offsetMin.x = 0f;
        offsetMax.x = 0f;
        messageContent.offsetMin = offsetMin;
        messageContent.offsetMax = offsetMax;

        VerticalLayoutGroup layoutGroup = messageContent.GetComponent<VerticalLayoutGroup>();
        if (layoutGroup == null)
        {
            layoutGroup = messageContent.gameObject.AddComponent<VerticalLayoutGroup>();
        }

        layoutGroup.childAlignment = TextAnchor.UpperLeft;
        layoutGroup.spacing = rowSpacing;
        layoutGroup.padding = new RectOffset(contentPaddingLeft, contentPaddingRight, contentPaddingTop, contentPaddingBottom);
        // Rows are forced to the full content width so each row's spacers can push its bubble
        // left, right or centre. Row heights come from their preferred size.
        layoutGroup.childControlWidth = true;
        layoutGroup.childControlHeight = true;
        layoutGroup.childForceExpandWidth = true;
        layoutGroup.childForceExpandHeight = false;

        ContentSizeFitter sizeFitter = messageContent.GetComponent<ContentSizeFitter>();
        if (sizeFitter == null)
        {
            sizeFitter = messageContent.gameObject.AddComponent<ContentSizeFitter>();
        }

        sizeFitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
        // The vertical PreferredSize fit grows the content to the total height of all rows, which
        // is what gives the ScrollRect something to scroll.
        sizeFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
    }

    /// <summary>
    /// Skips any button that is not assigned. The quick-button lambdas read quickQuestionN at click
    /// time, so changing those strings at runtime takes effect. Listeners are added, not replaced,
    /// and the method runs once, from Start.
    /// </summary>
    void BindButtons()
    {
        if (sendButton != null)
        {
            sendButton.onClick.AddListener(SendCurrentQuestion);
        }

        if (clearButton != null)
        {
            clearButton.onClick.AddListener(ClearChat);
        }

        if (questionButton1 != null)
        {
            questionButton1.onClick.AddListener(() => AskQuestion(quickQuestion1));
        }

        if (questionButton2 != null)
        {
            questionButton2.onClick.AddListener(() => AskQuestion(quickQuestion2));
        }

        if (questionButton3 != null)
        {
            questionButton3.onClick.AddListener(() => AskQuestion(quickQuestion3));
        }

        if (questionButton4 != null)
        {
            questionButton4.onClick.AddListener(() => AskQuestion(quickQuestion4));
        }

        if (questionButton5 != null)
        {
            questionButton5.onClick.AddListener(() => AskQuestion(quickQuestion5));
        }

        if (questionInput != null)
        {
            questionInput.onSubmit.AddListener(OnInputSubmit);
        }
    }

    /// <summary>
    /// onSubmit passes the field text. Blank or whitespace-only input is ignored silently here,
    /// while the send button path shows a system message for it.
    /// </summary>
    void OnInputSubmit(string value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            SendCurrentQuestion();
        }
    }

    /// <summary>
    /// Trims the field text, so "  abc  " is sent as "abc". An empty result produces a system
    /// bubble instead of a request.
    /// </summary>
    void SendCurrentQuestion()
    {
        if (questionInput == null)
        {
            return;
        }

        string question = questionInput.text.Trim();

        if (string.IsNullOrEmpty(question))
        {
            AddMessage("系统", "请先输入问题。", MessageRole.System);
            return;
        }

        // While an answer is pending the question stays in the field, so it is not lost.
        if (!isWaiting) questionInput.text = "";
        AskQuestion(question);
    }

    /// <summary>
    /// Shared entry point for typed and quick questions. The isWaiting check matters because
    /// SetButtonsInteractable disables only buttons, so pressing Enter in the input field can still
    /// reach this method during a request.
    /// </summary>
    void AskQuestion(string question)
    {
        if (string.IsNullOrWhiteSpace(question))
        {
            AddMessage("系统", "问题内容为空。", MessageRole.System);
            return;
        }

        if (isWaiting)
        {
            AddMessage("系统", "AI 正在回答上一个问题, 请稍等。", MessageRole.System);
            return;
        }

        StartCoroutine(SendQuestionToServerDirect(question.Trim()));
    }

    /// <summary>
    /// Runs on the main thread. PostAsync starts the request and the loop yields one frame at a
    /// time until the task finishes, so the UI keeps updating while the reply is awaited.
    /// </summary>
    IEnumerator SendQuestionToServerDirect(string question)
    {
        NormalizeServerUrl();

        isWaiting = true;
        SetButtonsInteractable(false);
        AddMessage("学生", question, MessageRole.User);
        thinkingRow = AddMessage("AI助教", "正在思考中...", MessageRole.AI);

        AskRequest data = new AskRequest
        {
            question = question
        };

        string json = JsonUtility.ToJson(data);
        UnityEngine.Debug.Log("[AI] 请求 URL: " + serverUrl);
        UnityEngine.Debug.Log("[AI] 请求参数 JSON: " + json);
        UnityEngine.Debug.Log("[AI] 使用 HttpClient 直连, 已禁用系统代理。");

        // statusCode stays 0 when no HTTP response arrives, for example if the connection is
        // refused, and that 0 is shown in the error bubble.
        long statusCode = 0;
        string responseText = "";
        string clientError = "";
        bool requestSuccess = false;

        StringContent content = null;
        Task<HttpResponseMessage> requestTask = null;

        // Catches exceptions thrown synchronously while building the content or starting the post.
        // In that case requestTask stays null, the wait loop is skipped and the failure branch
        // reports clientError.
        try
        {
            content = new StringContent(json, Encoding.UTF8, "application/json");
            requestTask = AiHttpClient.PostAsync(serverUrl, content);
        }
        catch (Exception ex)
        {
            clientError = ex.GetBaseException().Message;
        }

        // C# forbids yield return inside a try block that has a catch, so the waiting loop sits
        // outside, and the task result is read in a separate try after completion.
        if (requestTask != null)
        {
            while (!requestTask.IsCompleted)
            {
                yield return null;
            }

            try
            {
                // GetResult rethrows the task's own exception rather than an AggregateException.
                // Failures such as a refused connection or the 120-second timeout land in the
                // catch, and GetBaseException reports the innermost message.
                using (HttpResponseMessage response = requestTask.GetAwaiter().GetResult())
                {
                    statusCode = (int)response.StatusCode;
                    responseText = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    requestSuccess = response.IsSuccessStatusCode;
                    // For a non-success status the reason phrase becomes the error text; a 500
                    // reply, for example, usually gives "Internal Server Error".
                    clientError = requestSuccess ? "" : response.ReasonPhrase;
                }
            }
            catch (Exception ex)
            {
                clientError = ex.GetBaseException().Message;
            }
        }

        // The body content is released only after the request has finished with it.
        if (content != null)
        {
            content.Dispose();
        }

        // Removing the placeholder before adding the result means the reply appears directly after
        // the student's bubble.
        RemoveThinkingBubble();

        UnityEngine.Debug.Log("[AI] 返回状态码: " + statusCode);
        UnityEngine.Debug.Log("[AI] HttpClient 结果: " + (requestSuccess ? "Success" : "Failure"));
        UnityEngine.Debug.Log("[AI] 错误信息: " + clientError);
        UnityEngine.Debug.Log("[AI] 返回内容: " + responseText);

        // The failure bubble combines the start hint, URL, status code and error. If the error
        // body still parses as an AskResponse with an answer, for example a 500 reply carrying
        // {"answer":"..."}, that text is appended.
        if (!requestSuccess)
        {
            string resultError = string.IsNullOrEmpty(clientError) ? "未收到有效的后端响应。" : clientError;
            string fallbackLine = TryReadAnswerFromJson(responseText);

            string msg =
                BackendStartHint +
                "\n请求地址: " + serverUrl +
                "\n状态码: " + statusCode +
                "\n错误信息: " + resultError;

            if (!string.IsNullOrEmpty(fallbackLine))
            {
                msg += "\n后端返回: " + fallbackLine.Trim();
            }

            AddMessage("AI助教", msg, MessageRole.AI);
            UnityEngine.Debug.LogError("[AI] 请求失败: " + resultError);
        }
        else
        {
            // On success, a non-empty answer is shown trimmed. An empty or missing answer shows
            // the start hint, and a JSON parse exception shows the raw body.
            try
            {
                AskResponse res = JsonUtility.FromJson<AskResponse>(responseText);
                if (res != null && !string.IsNullOrEmpty(res.answer))
                {
                    string answer = res.answer.Trim();
                    // A case-sensitive substring test. An answer containing any of these markers
                    // is shown with extra troubleshooting text placed before it.
                    if (answer.Contains("Ollama") || answer.Contains("无法连接") || answer.Contains("连接失败"))
                    {
                        AddMessage(
                            "AI助教",
                            BackendStartHint + "\n如果后端已启动, 请检查 Ollama 服务和 qwen2.5:7b 模型。\n" + answer,
                            MessageRole.AI
                        );
                    }
                    else
                    {
                        AddMessage("AI助教", answer, MessageRole.AI);
                    }
                }
                else
                {
                    AddMessage("AI助教", BackendStartHint + "\n后端返回为空, 请检查 Python 服务。", MessageRole.AI);
                }
            }
            catch
            {
                UnityEngine.Debug.LogError("[AI] 返回 JSON 解析失败: " + responseText);
                AddMessage("AI助教", "返回内容解析失败。\n" + responseText, MessageRole.AI);
            }
        }

        // Runs after both branches and re-enables the buttons before clearing isWaiting, which
        // lets the next question start.
        SetButtonsInteractable(true);
        isWaiting = false;
    }

    /// <summary>
    /// The same request flow built on UnityWebRequest. Its 120-second timeout is set on the request
    /// itself, and the coroutine resumes once SendWebRequest completes.
    /// </summary>
    IEnumerator SendQuestionToServer(string question)
    {
        NormalizeServerUrl();

        isWaiting = true;
        SetButtonsInteractable(false);
        AddMessage("学生", question, MessageRole.User);
        thinkingRow = AddMessage("AI助教", "正在思考中...", MessageRole.AI);

        AskRequest data = new AskRequest
        {
            question = question
        };

        string json = JsonUtility.ToJson(data);
        // The question is encoded as UTF-8 bytes, so non-ASCII text reaches the server as sent,
        // labelled by the JSON Content-Type header.
        byte[] bodyRaw = Encoding.UTF8.GetBytes(json);

        UnityEngine.Debug.Log("[AI] 请求 URL: " + serverUrl);
        UnityEngine.Debug.Log("[AI] 请求参数 JSON: " + json);

        using (UnityWebRequest request = new UnityWebRequest(serverUrl, "POST"))
        {
            request.uploadHandler = new UploadHandlerRaw(bodyRaw);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.timeout = 120;
            request.SetRequestHeader("Content-Type", "application/json");

            yield return request.SendWebRequest();

            RemoveThinkingBubble();

            // Reads the body even when the request failed, so an error reply's JSON can still be
            // shown through TryReadAnswerFromJson.
            string responseText = request.downloadHandler != null ? request.downloadHandler.text : "";

            UnityEngine.Debug.Log("[AI] 返回状态码: " + request.responseCode);
            UnityEngine.Debug.Log("[AI] UnityWebRequest 结果: " + request.result);
            UnityEngine.Debug.Log("[AI] 错误信息: " + request.error);
            UnityEngine.Debug.Log("[AI] 返回内容: " + responseText);

            // Any result other than Success, whether a connection, protocol or data-processing
            // error, goes to the failure bubble. responseCode is 0 when no response arrived.
            if (request.result != UnityWebRequest.Result.Success)
            {
                string err = string.IsNullOrEmpty(request.error) ? "未收到有效的后端响应。" : request.error;
                string fallbackLine = TryReadAnswerFromJson(responseText);

                string msg =
                    BackendStartHint +
                    "\n请求地址: " + serverUrl +
                    "\n状态码: " + request.responseCode +
                    "\n错误信息: " + err;

                if (!string.IsNullOrEmpty(fallbackLine))
                {
                    msg += "\n后端返回: " + fallbackLine.Trim();
                }

                AddMessage("AI助教", msg, MessageRole.AI);
                UnityEngine.Debug.LogError("[AI] 请求失败: " + err);
            }
            else
            {
                try
                {
                    AskResponse res = JsonUtility.FromJson<AskResponse>(responseText);
                    if (res != null && !string.IsNullOrEmpty(res.answer))
                    {
                        string answer = res.answer.Trim();
                        if (answer.Contains("Ollama") || answer.Contains("无法连接") || answer.Contains("连接失败"))
                        {
                            AddMessage(
                                "AI助教",
                                BackendStartHint + "\n如果后端已启动, 请检查 Ollama 服务和 qwen2.5:7b 模型。\n" + answer,
                                MessageRole.AI
                            );
                        }
                        else
                        {
                            AddMessage("AI助教", answer, MessageRole.AI);
                        }
                    }
                    else
                    {
                        AddMessage("AI助教", BackendStartHint + "\n后端返回为空, 请检查 Python 服务。", MessageRole.AI);
                    }
                }
                catch
                {
                    UnityEngine.Debug.LogError("[AI] 返回 JSON 解析失败: " + responseText);
                    AddMessage("AI助教", "返回内容解析失败。\n" + responseText, MessageRole.AI);
                }
            }
        }

        SetButtonsInteractable(true);
        isWaiting = false;
    }

    /// <summary>
    /// Toggles the send, clear and five quick-question buttons. The input field is left active.
    /// </summary>
    void SetButtonsInteractable(bool state)
    {
        if (sendButton != null)
        {
            sendButton.interactable = state;
        }

        if (clearButton != null)
        {
            clearButton.interactable = state;
        }

        if (questionButton1 != null)
        {
            questionButton1.interactable = state;
        }

        if (questionButton2 != null)
        {
            questionButton2.interactable = state;
        }

        if (questionButton3 != null)
        {
            questionButton3.interactable = state;
        }

        if (questionButton4 != null)
        {
            questionButton4.interactable = state;
        }

        if (questionButton5 != null)
        {
            questionButton5.interactable = state;
        }
    }

    /// <summary>
    /// Returns the answer text or "" and never throws. Empty input, a non-JSON body such as plain
    /// "Internal Server Error" (JsonUtility throws and the catch returns ""), or a missing answer
    /// key all give "".
    /// </summary>
    string TryReadAnswerFromJson(string json)
    {
        if (string.IsNullOrEmpty(json))
        {
            return "";
        }

        try
        {
            AskResponse res = JsonUtility.FromJson<AskResponse>(json);
            if (res != null && !string.IsNullOrEmpty(res.answer))
            {
                return res.answer;
            }
        }
        catch
        {
            return "";
        }

        return "";
    }

    /// <summary>
    /// The role decides a row's alignment, the bubble and text colours, and which width rule
    /// AddBubble uses.
    /// </summary>
    private enum MessageRole
    {
        User,
        AI,
        System
    }

    /// <summary>
    /// Returns the new row so the caller can keep the placeholder. It returns null when there is no
    /// content, and RemoveThinkingBubble then does nothing. Only the bubble has no flexible width,
    /// so the spacers absorb the free row width.
    /// </summary>
    GameObject AddMessage(string speaker, string message, MessageRole role)
    {
        if (messageContent == null)
        {
            return null;
        }

        GameObject row = new GameObject("Row_" + role.ToString());
        row.transform.SetParent(messageContent, false);

        RectTransform rowRect = row.AddComponent<RectTransform>();
        rowRect.anchorMin = new Vector2(0f, 1f);
        rowRect.anchorMax = new Vector2(1f, 1f);
        rowRect.pivot = new Vector2(0.5f, 1f);

        HorizontalLayoutGroup rowLayout = row.AddComponent<HorizontalLayoutGroup>();
        rowLayout.spacing = 10f;
        rowLayout.padding = new RectOffset(0, 0, 0, 0);
        rowLayout.childControlWidth = true;
        rowLayout.childControlHeight = true;
        rowLayout.childForceExpandWidth = false;
        rowLayout.childForceExpandHeight = false;

        LayoutElement rowElement = row.AddComponent<LayoutElement>();
        rowElement.minHeight = 40f;
        rowElement.flexibleWidth = 1f;

        // User rows put a spacer first to push the bubble right, AI rows put it after to keep the
        // bubble left, and system rows use a spacer on each side so the bubble sits centred.
        if (role == MessageRole.User)
        {
            rowLayout.childAlignment = TextAnchor.MiddleRight;
            AddSpacer(row.transform);
            AddBubble(row.transform, speaker, message, role);
        }
        else if (role == MessageRole.AI)
        {
            rowLayout.childAlignment = TextAnchor.MiddleLeft;
            AddBubble(row.transform, speaker, message, role);
            AddSpacer(row.transform);
        }
        else
        {
            rowLayout.childAlignment = TextAnchor.MiddleCenter;
            AddSpacer(row.transform);
            AddBubble(row.transform, speaker, message, role);
            AddSpacer(row.transform);
        }

        // Every added message, including the placeholder and system notices, schedules its own
        // scroll to the bottom.
        StartCoroutine(ScrollToBottom());
        return row;
    }

    /// <summary>
    /// flexibleWidth 1 makes the spacer take the leftover row width. With two spacers in a system
    /// row, each takes half.
    /// </summary>
    void AddSpacer(Transform parent)
    {
        GameObject spacer = new GameObject("Spacer");
        spacer.transform.SetParent(parent, false);

        RectTransform spacerRect = spacer.AddComponent<RectTransform>();
        spacerRect.sizeDelta = new Vector2(10f, 10f);

        LayoutElement spacerElement = spacer.AddComponent<LayoutElement>();
        spacerElement.flexibleWidth = 1f;
        spacerElement.minWidth = 10f;
    }

    /// <summary>
    /// Each bubble gets its own sprite in its role's fill colour. The sliced type keeps the corner
    /// radius fixed while the middle stretches, and the white Image tint leaves the sprite colours
    /// unchanged.
    /// </summary>
    void AddBubble(Transform parent, string speaker, string message, MessageRole role)
    {
        GameObject bubble = new GameObject("Bubble_" + role.ToString());
        bubble.transform.SetParent(parent, false);

        bubble.AddComponent<RectTransform>();

        Image bubbleImage = bubble.AddComponent<Image>();
        bubbleImage.sprite = CreateRoundedBubbleSprite(GetBubbleColor(role), bubbleBorderColor, bubbleRadius, bubbleBorderWidth);
        bubbleImage.type = Image.Type.Sliced;
        bubbleImage.color = Color.white;

        VerticalLayoutGroup bubbleLayout = bubble.AddComponent<VerticalLayoutGroup>();
        bubbleLayout.padding = new RectOffset(bubblePaddingLeft, bubblePaddingRight, bubblePaddingTop, bubblePaddingBottom);
        bubbleLayout.childAlignment = TextAnchor.MiddleLeft;
        bubbleLayout.childControlWidth = true;
        bubbleLayout.childControlHeight = true;
        bubbleLayout.childForceExpandWidth = false;
        bubbleLayout.childForceExpandHeight = false;

        ContentSizeFitter bubbleFitter = bubble.AddComponent<ContentSizeFitter>();
        bubbleFitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
        bubbleFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        LayoutElement bubbleElement = bubble.AddComponent<LayoutElement>();
        bubbleElement.flexibleWidth = 0f;

        GameObject textObject = new GameObject("BubbleText");
        textObject.transform.SetParent(bubble.transform, false);

        textObject.AddComponent<RectTransform>();

        TextMeshProUGUI text = textObject.AddComponent<TextMeshProUGUI>();

        if (chineseFont != null)
        {
            text.font = chineseFont;
        }

        // The speaker name is bolded on its own line above the message. Rich text is on, so tags
        // inside the message are also interpreted.
        text.text = "<b>" + speaker + "</b>\n" + message;
        text.fontSize = messageFontSize;
        text.color = GetTextColor(role);
        text.enableWordWrapping = true;
        text.richText = true;
        text.overflowMode = TextOverflowModes.Overflow;
        text.alignment = TextAlignmentOptions.TopLeft;

        LayoutElement textElement = textObject.AddComponent<LayoutElement>();

        // AI bubbles use fixed widths: 220 for the thinking placeholder and 760 otherwise. User
        // and system bubbles are measured. With the defaults, the text wraps at 760 - 36 = 724;
        // text measuring 200 gives 200 + 36 + 10 = 246, text measuring 100 gives 146, clamped up
        // to 160, and long wrapped text gives 770, clamped down to 760.
        float horizontalPadding = bubblePaddingLeft + bubblePaddingRight;
        float finalWidth;

        if (role == MessageRole.AI)
        {
            if (IsThinkingMessage(message))
            {
                finalWidth = thinkingBubbleWidth;
            }
            else
            {
                finalWidth = maxBubbleWidth;
            }
        }
        else
        {
            float textMaxWidth = Mathf.Max(60f, maxBubbleWidth - horizontalPadding);
            textElement.preferredWidth = textMaxWidth;
            Canvas.ForceUpdateCanvases();

            Vector2 preferredSize = text.GetPreferredValues(text.text, textMaxWidth, 0f);
            finalWidth = preferredSize.x + horizontalPadding + 10f;
            finalWidth = Mathf.Clamp(finalWidth, minBubbleWidth, maxBubbleWidth);
        }

        finalWidth = Mathf.Clamp(finalWidth, minBubbleWidth, maxBubbleWidth);

        bubbleElement.preferredWidth = finalWidth;
        // The text is given the bubble width minus padding, with 60 as a minimum; a 246-wide
        // bubble, for example, gets 210.
        textElement.preferredWidth = Mathf.Max(60f, finalWidth - horizontalPadding);
    }

    /// <summary>
    /// Recognises the placeholder by substring, so any AI message containing that text also gets
    /// the narrow thinking width.
    /// </summary>
    bool IsThinkingMessage(string message)
    {
        return !string.IsNullOrEmpty(message) && message.Contains("正在思考中");
    }

    /// <summary>
    /// Any role other than User or AI gets the system colour.
    /// </summary>
    Color GetBubbleColor(MessageRole role)
    {
        if (role == MessageRole.User)
        {
            return userBubbleColor;
        }

        if (role == MessageRole.AI)
        {
            return aiBubbleColor;
        }

        return systemBubbleColor;
    }

    Color GetTextColor(MessageRole role)
    {
        if (role == MessageRole.User)
        {
            return userTextColor;
        }

        if (role == MessageRole.AI)
        {
            return aiTextColor;
        }

        return systemTextColor;
    }

    /// <summary>
    /// Draws a 96x96 rounded rectangle. The radius is clamped to 1..46 and the border to
    /// 0..radius-1. Each pixel becomes transparent outside the outer shape, border colour between
    /// the outer shape and an inner shape inset by borderWidth with radius reduced by the same
    /// amount, and fill colour inside, so the border stays one width around the corners. With the
    /// defaults, the outer radius is 24 and the inner shape is inset 2 with radius 22.
    /// </summary>
    Sprite CreateRoundedBubbleSprite(Color fillColor, Color borderColor, int radius, int borderWidth)
    {
        int size = 96;
        radius = Mathf.Clamp(radius, 1, size / 2 - 2);
        borderWidth = Mathf.Clamp(borderWidth, 0, radius - 1);

        Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Bilinear;

        Color clear = new Color(0f, 0f, 0f, 0f);
        int innerRadius = Mathf.Max(1, radius - borderWidth);

        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                bool inOuter = IsInsideRoundedRect(x, y, size, size, radius, 0);
                bool inInner = IsInsideRoundedRect(x, y, size, size, innerRadius, borderWidth);

                if (!inOuter)
                {
                    texture.SetPixel(x, y, clear);
                }
                else if (!inInner)
                {
                    texture.SetPixel(x, y, borderColor);
                }
                else
                {
                    texture.SetPixel(x, y, fillColor);
                }
            }
        }

        texture.Apply();

        // The slice border equals the radius on all four sides, so the curved corners never
        // stretch. A new texture and sprite are made for every bubble.
        return Sprite.Create(
            texture,
            new Rect(0, 0, size, size),
            new Vector2(0.5f, 0.5f),
            100f,
            0,
            SpriteMeshType.FullRect,
            new Vector4(radius, radius, radius, radius)
        );
    }

    /// <summary>
    /// Pixel coordinates are inclusive from inset to size-1-inset. Points in the central horizontal
    /// or vertical band are inside; corner points are tested against the nearest corner circle.
    /// With width 96 and radius 24, (0,0) is 24,24 from centre (24,24), and 1152 &gt; 576 puts it
    /// outside; (10,10) gives 392 ≤ 576, so it is inside.
    /// </summary>
    bool IsInsideRoundedRect(int x, int y, int width, int height, int radius, int inset = 0)
    {
        int left = inset;
        int right = width - 1 - inset;
        int bottom = inset;
        int top = height - 1 - inset;

        if (x < left || x > right || y < bottom || y > top)
        {
            return false;
        }

        int innerLeft = left + radius;
        int innerRight = right - radius;
        int innerBottom = bottom + radius;
        int innerTop = top - radius;

        if (x >= innerLeft && x <= innerRight)
        {
            return true;
        }

        if (y >= innerBottom && y <= innerTop)
        {
            return true;
        }

        int cornerX = x < innerLeft ? innerLeft : innerRight;
        int cornerY = y < innerBottom ? innerBottom : innerTop;
        int dx = x - cornerX;
        int dy = y - cornerY;

        return dx * dx + dy * dy <= radius * radius;
    }

    /// <summary>
    /// Destroy takes effect at the end of the frame. Setting the reference to null makes a repeat
    /// call do nothing.
    /// </summary>
    void RemoveThinkingBubble()
    {
        if (thinkingRow != null)
        {
            Destroy(thinkingRow);
            thinkingRow = null;
        }
    }

    /// <summary>
    /// Destroys every row, iterating from the end. Because Destroy is deferred, the old rows
    /// disappear at the end of the frame, after the welcome bubble has already been added.
    /// </summary>
    void ClearChat()
    {
        if (messageContent != null)
        {
            for (int i = messageContent.childCount - 1; i >= 0; i--)
            {
                Destroy(messageContent.GetChild(i).gameObject);
            }
        }

        AddMessage("AI助教", welcomeText, MessageRole.AI);
    }

    /// <summary>
    /// Waits two frames so the new row's layout groups and size fitters have run, then forces a
    /// rebuild. It then sets the vertical position to 0, which is the bottom in a ScrollRect, so
    /// the latest message is in view.
    /// </summary>
    IEnumerator ScrollToBottom()
    {
        yield return null;
        yield return null;

        if (messageContent != null)
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(messageContent);
        }

        Canvas.ForceUpdateCanvases();

        if (chatScrollRect != null)
        {
            chatScrollRect.verticalNormalizedPosition = 0f;
        }

        Canvas.ForceUpdateCanvases();
    }
}
