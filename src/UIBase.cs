/*
 * Base for UI panels that fade in and out through a CanvasGroup, which Awake adds if the object
 * has none. Show activates the object and fades alpha from 0 to 1, and Hide fades from 1 to 0 and
 * then deactivates it.
 */
using UnityEngine;
using System.Collections;

public class UIBase : MonoBehaviour
{
    [Header("基础设置")]
    public bool enableAnimation = true;
    public float fadeDuration = 0.3f;

    protected CanvasGroup canvasGroup;

    protected virtual void Awake()
    {
        canvasGroup = GetComponent<CanvasGroup>();
        if (canvasGroup == null)
            canvasGroup = gameObject.AddComponent<CanvasGroup>();
    }

    public virtual void Show()
    {
        // Coroutines cannot start on an inactive object, so the object is activated before the
        // fade. A fade-out still running is stopped, so it cannot hide the object again.
        gameObject.SetActive(true);
        StopAllCoroutines();
        if (enableAnimation)
            StartCoroutine(FadeIn());
    }

    public virtual void Hide()
    {
        // An inactive object cannot run a coroutine, so in that case, or with animation off, the
        // object is simply switched off.
        if (enableAnimation && gameObject.activeInHierarchy)
            StartCoroutine(FadeOut());
        else
            gameObject.SetActive(false);
    }

    protected IEnumerator FadeIn()
    {
        canvasGroup.alpha = 0;
        float timer = 0f;
        while (timer < fadeDuration)
        {
            timer += Time.deltaTime;
            // With 0.3 s at about 60 fps, the fade takes roughly 18 frames.
            canvasGroup.alpha = Mathf.Lerp(0, 1, timer / fadeDuration);
            yield return null;
        }
        // Also covers a fadeDuration of zero or less, where the loop never runs and alpha jumps
        // straight to its end value.
        canvasGroup.alpha = 1;
    }

    protected IEnumerator FadeOut()
    {
        canvasGroup.alpha = 1;
        float timer = 0f;
        while (timer < fadeDuration)
        {
            timer += Time.deltaTime;
            canvasGroup.alpha = Mathf.Lerp(1, 0, timer / fadeDuration);
            yield return null;
        }
        canvasGroup.alpha = 0;
        gameObject.SetActive(false);
    }
}
