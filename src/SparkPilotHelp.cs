using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;

/// <summary>
/// Instructions window; the I key toggles it.
/// </summary>
[DefaultExecutionOrder(-5)]
public class SparkPilotHelp : MonoBehaviour
{
    /// <summary>
    /// Static so other systems can check whether the help window is up without holding a reference;
    /// set only by Open and Close.
    /// </summary>
    public static bool IsOpen { get; private set; }

    private GameObject _hud;
    private RectTransform _bodyRt;
    private Text _title;
    private Text _body;
    private string _lang;

    /// <summary>
    /// Adds at most one help component per scene. It rides on the flight controller's object when
    /// one exists so it lives and dies with that object; otherwise it gets its own object that
    /// survives scene loads.
    /// </summary>
    public static void Ensure()
    {
        if (Object.FindAnyObjectByType<SparkPilotHelp>() != null) return;

        ShuttleFlightController flight = Object.FindAnyObjectByType<ShuttleFlightController>();
        GameObject host;
        if (flight != null)
        {
            host = flight.gameObject;
        }
        else
        {
            host = new GameObject("Spark_PilotHelp");
            Object.DontDestroyOnLoad(host);
        }
        host.AddComponent<SparkPilotHelp>();
    }

    void Update()
    {
        if (!Application.isPlaying) return;
        if (!WasI()) return;
        if (IsOpen) Close();
        else Open();
    }

    /// <summary>
    /// Closing here keeps IsOpen from staying true after this component is disabled or destroyed,
    /// since the flag is static and would otherwise outlive it.
    /// </summary>
    void OnDisable()
    {
        if (IsOpen) Close();
    }

    void Open()
    {
        // The canvas is built lazily on first open and then reused; EnsureHud leaves it inactive,
        // so it must be activated after building.
        EnsureHud();
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        IsOpen = true;
        if (_hud != null) _hud.SetActive(true);
        // Language is reread on every open, so a change in the page address is picked up on the
        // next toggle without rebuilding the canvas.
        Fill();
    }

    /// <summary>
    /// The cursor is left unlocked and visible on close as well as open; closing does not restore a
    /// previous lock state.
    /// </summary>
    void Close()
    {
        IsOpen = false;
        if (_hud != null) _hud.SetActive(false);
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    void EnsureHud()
    {
        if (_hud != null) return;
        // Buttons on this canvas need an EventSystem with an input module to receive clicks, so
        // one is created before any button exists.
        EnsureEventSystem();

        _hud = new GameObject("Spark_PilotHelp_HUD");
        Canvas c = _hud.AddComponent<Canvas>();
        c.renderMode = RenderMode.ScreenSpaceOverlay;
        // A very high sorting order keeps the help above other overlay canvases, such as the pilot
        // HUD at 80.
        c.sortingOrder = 32000;
        CanvasScaler cs = _hud.AddComponent<CanvasScaler>();
        cs.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        cs.referenceResolution = new Vector2(1920f, 1080f);
        _hud.AddComponent<GraphicRaycaster>();

        // A full-screen dim layer doubles as a button, so a click anywhere outside the panel
        // closes the window. It is created before the panel so the panel draws and raycasts on top
        // of it.
        GameObject dim = Child(_hud.transform, "Dim");
        Image dimImg = dim.AddComponent<Image>();
        dimImg.color = new Color(0.008f, 0.024f, 0.070f, 0.78f);
        Stretch(dim.GetComponent<RectTransform>());
        Button dimBtn = dim.AddComponent<Button>();
        dimBtn.transition = Selectable.Transition.None;
        dimBtn.onClick.AddListener(Close);

        GameObject panel = Child(_hud.transform, "Panel");
        RectTransform pr = panel.GetComponent<RectTransform>();
        pr.anchorMin = new Vector2(0.5f, 0.5f);
        pr.anchorMax = new Vector2(0.5f, 0.5f);
        pr.pivot = new Vector2(0.5f, 0.5f);
        pr.sizeDelta = new Vector2(860f, 920f);
        Image pimg = panel.AddComponent<Image>();
        pimg.color = new Color(0.02f, 0.04f, 0.09f, 0.96f);
        Outline outline = panel.AddComponent<Outline>();
        outline.effectColor = new Color(0f, 1f, 0.39f, 0.55f);
        outline.effectDistance = new Vector2(1.5f, -1.5f);

        GameObject titleGo = Child(panel.transform, "Title");
        RectTransform tr = titleGo.GetComponent<RectTransform>();
        tr.anchorMin = new Vector2(0f, 1f);
        tr.anchorMax = new Vector2(1f, 1f);
        tr.pivot = new Vector2(0.5f, 1f);
        tr.anchoredPosition = new Vector2(0f, -18f);
        // Negative width shrinks the title 48 units narrower than the panel: 24 on each side.
        tr.sizeDelta = new Vector2(-48f, 36f);
        _title = titleGo.AddComponent<Text>();
        _title.font = HelpFont();
        _title.fontSize = 22;
        _title.fontStyle = FontStyle.Bold;
        _title.color = new Color(0.77f, 1f, 0.72f, 1f);
        _title.alignment = TextAnchor.MiddleLeft;

        GameObject closeGo = Child(panel.transform, "Close");
        RectTransform cr = closeGo.GetComponent<RectTransform>();
        cr.anchorMin = new Vector2(1f, 1f);
        cr.anchorMax = new Vector2(1f, 1f);
        cr.pivot = new Vector2(1f, 1f);
        cr.anchoredPosition = new Vector2(-10f, -10f);
        cr.sizeDelta = new Vector2(32f, 32f);
        Text closeTx = closeGo.AddComponent<Text>();
        closeTx.font = _title.font;
        closeTx.fontSize = 22;
        closeTx.alignment = TextAnchor.MiddleCenter;
        closeTx.color = new Color(0.8f, 0.86f, 0.92f, 1f);
        closeTx.text = "×";
        Button closeBtn = closeGo.AddComponent<Button>();
        closeBtn.transition = Selectable.Transition.None;
        closeBtn.onClick.AddListener(Close);

        GameObject scrollGo = Child(panel.transform, "Scroll");
        RectTransform sr = scrollGo.GetComponent<RectTransform>();
        sr.anchorMin = Vector2.zero;
        sr.anchorMax = Vector2.one;
        sr.offsetMin = new Vector2(22f, 18f);
        // The top inset of 58 leaves room below the title, which sits 18 from the top and is 36
        // tall (18 + 36 = 54), plus a small gap.
        sr.offsetMax = new Vector2(-22f, -58f);
        ScrollRect scroll = scrollGo.AddComponent<ScrollRect>();
        scroll.horizontal = false;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.scrollSensitivity = 28f;

        GameObject viewport = Child(scrollGo.transform, "Viewport");
        Stretch(viewport.GetComponent<RectTransform>());
        Image vimg = viewport.AddComponent<Image>();
        // Nearly transparent rather than fully clear so the image still acts as the mask shape and
        // receives scroll input; showMaskGraphic hides it anyway.
        vimg.color = new Color(1f, 1f, 1f, 0.001f);
        viewport.AddComponent<Mask>().showMaskGraphic = false;
        scroll.viewport = viewport.GetComponent<RectTransform>();

        GameObject bodyGo = Child(viewport.transform, "Body");
        _bodyRt = bodyGo.GetComponent<RectTransform>();
        _bodyRt.anchorMin = new Vector2(0f, 1f);
        _bodyRt.anchorMax = new Vector2(1f, 1f);
        _bodyRt.pivot = new Vector2(0.5f, 1f);
        _bodyRt.anchoredPosition = Vector2.zero;
        // The 1400 height is only a starting value; the ContentSizeFitter below resizes the body
        // to the preferred height of its text, so scrolling range follows the text length.
        _bodyRt.sizeDelta = new Vector2(0f, 1400f);
        _body = bodyGo.AddComponent<Text>();
        _body.font = _title.font;
        _body.fontSize = 16;
        _body.color = new Color(0.8f, 0.84f, 0.88f, 1f);
        _body.alignment = TextAnchor.UpperLeft;
        _body.horizontalOverflow = HorizontalWrapMode.Wrap;
        // Vertical overflow lets the text grow past its rect so the preferred height reflects all
        // lines and the fitter can size the content for scrolling.
        _body.verticalOverflow = VerticalWrapMode.Overflow;
        _body.lineSpacing = 1.08f;
        scroll.content = _bodyRt;

        ContentSizeFitter fit = bodyGo.AddComponent<ContentSizeFitter>();
        fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        // The canvas is built hidden; Open is what shows it.
        _hud.SetActive(false);
    }

    void Fill()
    {
        _lang = ReadLang();
        if (_title != null) _title.text = TitleFor(_lang);
        if (_body != null) _body.text = BodyFor(_lang);
    }

    /// <summary>
    /// Reads a "lang=" value from the page address, cutting at the next '&amp;', '#' or '/'. For
    /// example "...?lang=ES&amp;x=1" gives "es". Only en, ru, ua, es and zh are accepted; anything
    /// else falls through to the default.
    /// </summary>
    static string ReadLang()
    {
        string url = Application.absoluteURL;
        if (!string.IsNullOrEmpty(url))
        {
            // Matching is a plain substring search, so the first "lang=" anywhere in the address
            // wins, not only a query parameter with that exact name.
            int i = url.IndexOf("lang=", System.StringComparison.OrdinalIgnoreCase);
            if (i >= 0)
            {
                string rest = url.Substring(i + 5);
                int end = rest.IndexOfAny(new[] { '&', '#', '/' });
                if (end >= 0) rest = rest.Substring(0, end);
                rest = rest.Trim().ToLowerInvariant();
                if (rest == "en" || rest == "ru" || rest == "ua" || rest == "es" || rest == "zh") return rest;
            }
        }
        // Without a usable address value, builds default to English while the editor defaults to
        // Russian.
        if (!Application.isEditor) return "en";
        return "ru";
    }

    static string TitleFor(string lang)
    {
        switch (lang)
        {
            case "ru": return "Инструкция";
            case "ua": return "Інструкція";
            case "es": return "Instrucciones";
            case "zh": return "操作说明";
            // Any unrecognised code, including "en", gets the English title; BodyFor follows the
            // same rule.
            default: return "Instructions";
        }
    }

    static string BodyFor(string lang)
    {
        switch (lang)
        {
            case "ru":
                return "Что это\n" +
                       "Вы в ангаре у своей станции. В кабину — полёт. Инструкция — это окно. Площадка — назад на сайт.\n\n" +
                       "Как начать\n" +
                       "Курсор всегда на экране. Полёт — клавиши.\n" +
                       "Зажмите правую кнопку мыши — крутите обзор. Отпустите — ракурс остаётся.\n" +
                       "Короткий клик ПКМ — клик по сцене (скоро).\n\n" +
                       "Скорость\n" +
                       "Колёсико вперёд — набор хода, цифра на левом сенсоре.\n" +
                       "До нуля — стоите, реверса нет.\n" +
                       "От нуля колёсико назад — задний ход, тот же сенсор.\n\n" +
                       "Куда летит нос\n" +
                       "W — нос вверх. S — нос вниз.\n" +
                       "A / D — разворот влево / вправо.\n\n" +
                       "Сдвиг без газа\n" +
                       "Тяга не нужна.\n" +
                       "R / F — вверх / вниз.\n" +
                       "Q / E — влево / вправо боком.\n\n" +
                       "Стрельба\n" +
                       "Левая кнопка мыши (держать) — пушки.\n" +
                       "Пробел (держать) — пушки и ракеты.\n" +
                       "V (клик) — ракеты.\n" +
                       "Правая кнопка мыши — клик по сцене (скоро).\n\n" +
                       "Куда смотрите\n" +
                       "T — кабина / вид сзади.\n" +
                       "Зажать ПКМ — обзор мышью; отпустить — ракурс запоминается.\n" +
                       "C — взгляд к носу, картинка выравнивается по полёту. Два C — взгляд закреплён. Ещё C — снова свободный.\n" +
                       "G — настройка вида. В G: C — выровнять горизонт (убрать крен камеры). Повтор G — вид закреплён.\n" +
                       "HUD тяги и спеца — на экране. Ctrl + ЛКМ — перетащить (как мебель). На виде сзади Alt + колёсико — ближе / дальше, тягу не меняет.\n\n" +
                       "Мебель в кабине\n" +
                       "Держите Ctrl и левую мышь — тащите панель, кресло или сенсор. Колёсико — ближе / дальше.\n\n" +
                       "Эта справка\n" +
                       "На ангаре — Инструкция. В кабине — I.";
            case "ua":
                return "Що це\n" +
                       "Ви в ангарі біля своєї станції. У кабіну — політ. Інструкція — це вікно. Майданчик — назад на сайт.\n\n" +
                       "Як почати\n" +
                       "Клікніть по грі — погляд пілота, маркер у центрі.\n" +
                       "Esc — вільний курсор. Знову клік по грі — погляд.\n\n" +
                       "Швидкість\n" +
                       "Коліщатко вперед — набір ходу, цифра на лівому сенсорі.\n" +
                       "До нуля — стоїте, реверсу немає.\n" +
                       "Від нуля коліщатко назад — задній хід, той самий сенсор.\n\n" +
                       "Куди летить ніс\n" +
                       "W — ніс вгору. S — ніс вниз.\n" +
                       "A / D — розворот ліворуч / праворуч.\n\n" +
                       "Зсув без газу\n" +
                       "Тяга не потрібна.\n" +
                       "R / F — вгору / вниз.\n" +
                       "Q / E — ліворуч / праворуч боком.\n\n" +
                       "Стрільба\n" +
                       "Ліва кнопка миші (тримати) — гармати.\n" +
                       "Пробіл (тримати) — гармати й ракети.\n" +
                       "V (клік) — ракети.\n" +
                       "Права кнопка миші — клік по сцені (скоро).\n\n" +
                       "Куди дивитесь\n" +
                       "T — кабіна / вид ззаду.\n" +
                       "Миша — погляд пілота (маркер у центрі).\n" +
                       "C — погляд до носа, картинка вирівнюється за польотом. Два C — погляд закріплено. Ще C — знову вільний.\n" +
                       "G — налаштування виду. У G: C — вирівняти горизонт (прибрати крен камери). Повтор G — вид закріплено.\n" +
                       "На виді ззаду Alt + коліщатко — ближче / далі, тягу не змінює.\n\n" +
                       "Меблі в кабіні\n" +
                       "Вільний курсор (Esc). Тримайте Ctrl і ліву мишу — тягніть панель, крісло або сенсор. Коліщатко — ближче / далі.\n\n" +
                       "Ця довідка\n" +
                       "В ангарі — Інструкція. У кабіні — I.";
            case "es":
                return "Qué es\n" +
                       "Estás en el hangar de tu estación. Al cockpit — vuelo. Instrucciones — esta ventana. Plaza — vuelta al sitio.\n\n" +
                       "Cómo empezar\n" +
                       "Haz clic en el juego — mirada del piloto, marca en el centro.\n" +
                       "Esc — cursor libre. Otro clic — mirada otra vez.\n\n" +
                       "Velocidad\n" +
                       "Rueda adelante — ganas velocidad; el número está en el sensor izquierdo.\n" +
                       "Hasta cero — parado, sin marcha atrás.\n" +
                       "Desde cero, rueda atrás — marcha atrás, el mismo sensor.\n\n" +
                       "Adónde apunta el morro\n" +
                       "W — morro arriba. S — morro abajo.\n" +
                       "A / D — giro izquierda / derecha.\n\n" +
                       "Desplazamiento sin gas\n" +
                       "No hace falta empuje.\n" +
                       "R / F — arriba / abajo.\n" +
                       "Q / E — izquierda / derecha de lado.\n\n" +
                       "Disparo\n" +
                       "Botón izquierdo (mantener) — cañones.\n" +
                       "Espacio (mantener) — cañones y cohetes.\n" +
                       "V (clic) — cohetes.\n" +
                       "Botón derecho — clic en la escena (pronto).\n\n" +
                       "Adónde miras\n" +
                       "T — cockpit / vista trasera.\n" +
                       "Ratón — mirada del piloto (marca en el centro).\n" +
                       "C — mirada al morro, la imagen se alinea al vuelo. Dos C — mirada fija. Otro C — otra vez libre.\n" +
                       "G — ajuste de vista. Otro G — vista guardada.\n" +
                       "En vista trasera Alt + rueda — más cerca / más lejos, no cambia el empuje.\n\n" +
                       "Muebles en cabina\n" +
                       "Cursor libre (Esc). Mantén Ctrl y botón izquierdo — arrastra panel, asiento o sensor. Rueda — más cerca / más lejos.\n\n" +
                       "Esta ayuda\n" +
                       "En el hangar — Instrucciones. En cabina — I.";
            case "zh":
                return "这是什么\n" +
                       "你在自己的空间站机库。进入座舱 — 起飞。说明 — 本窗口。广场 — 返回网站。\n\n" +
                       "如何开始\n" +
                       "点击游戏 — 飞行员视线，中心准星。\n" +
                       "Esc — 自由光标。再点游戏 — 视线。\n\n" +
                       "速度\n" +
                       "滚轮向前 — 加速，数字在左侧传感器上。\n" +
                       "到零 — 停住，没有倒车。\n" +
                       "从零再向后滚 — 倒车，同一个传感器。\n\n" +
                       "机头朝向\n" +
                       "W — 机头向上。S — 机头向下。\n" +
                       "A / D — 向左 / 向右转向。\n\n" +
                       "无油门平移\n" +
                       "不需要推力。\n" +
                       "R / F — 上 / 下。\n" +
                       "Q / E — 左 / 右侧移。\n\n" +
                       "射击\n" +
                       "按住鼠标左键 — 机炮。\n" +
                       "按住空格 — 机炮与导弹。\n" +
                       "V（点一下） — 导弹。\n" +
                       "鼠标右键 — 场景点击（即将）。\n\n" +
                       "你在看哪里\n" +
                       "T — 座舱 / 后方视角。\n" +
                       "鼠标 — 飞行员视线（中心准星）。\n" +
                       "C — 视线对准机头，画面与飞行对齐。连按两次 C — 视线锁定。再按 C — 恢复自由。\n" +
                       "G — 调整视角。再按 G — 保存该视角。\n" +
                       "后方视角时 Alt + 滚轮 — 靠近 / 拉远，不改油门。\n\n" +
                       "座舱家具\n" +
                       "光标自由（Esc）。按住 Ctrl 和鼠标左键拖动面板、座椅或传感器。滚轮 — 靠近 / 拉远。\n\n" +
                       "本说明\n" +
                       "机库里点「说明」。座舱里按 I。";
            default:
                return "What this is\n" +
                       "You are in the hangar at your station. Into the cockpit — flight. Instructions — this window. Plaza — back to the site.\n\n" +
                       "How to start\n" +
                       "Cursor stays on screen. Flight is on the keys.\n" +
                       "Hold right mouse — look around. Release — the view stays.\n" +
                       "Short right click — scene click (soon).\n\n" +
                       "Speed\n" +
                       "Wheel forward — you pick up speed; the number is on the left sensor.\n" +
                       "At zero you sit still, no reverse.\n" +
                       "From zero, wheel back — reverse, same sensor.\n\n" +
                       "Where the nose goes\n" +
                       "W — nose up. S — nose down.\n" +
                       "A / D — turn left / right.\n\n" +
                       "Shift without throttle\n" +
                       "Thrust is not required.\n" +
                       "R / F — up / down.\n" +
                       "Q / E — left / right strafe.\n\n" +
                       "Weapons\n" +
                       "Left mouse button (hold) — guns.\n" +
                       "Space (hold) — guns and rockets.\n" +
                       "V (click) — rockets.\n" +
                       "Right mouse button — scene click (soon).\n\n" +
                       "Where you look\n" +
                       "T — cockpit / chase view.\n" +
                       "Hold right mouse — look; release — that view is kept.\n" +
                       "C — look to the nose; the picture lines up with flight. Two C — look locked. Another C — free again.\n" +
                       "G — frame the view. G again — that view is saved.\n" +
                       "In chase, Alt + wheel — closer / farther, throttle unchanged.\n\n" +
                       "Cabin furniture\n" +
                       "Hold Ctrl and left mouse — drag a panel, seat, or sensor. Wheel — closer / farther.\n\n" +
                       "This help\n" +
                       "In the hangar — Instructions. In the cockpit — I.";
        }
    }

    /// <summary>
    /// Tries fonts in order and returns the first one found. The result may still be null if none
    /// are available, and the Text components then get no font.
    /// </summary>
    static Font HelpFont()
    {
        Font f = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        if (f == null) f = Resources.GetBuiltinResource<Font>("Arial.ttf");
        if (f == null) f = Font.CreateDynamicFontFromOSFont("Segoe UI", 16);
        return f;
    }

    static void EnsureEventSystem()
    {
        if (Object.FindAnyObjectByType<EventSystem>() != null) return;
        GameObject es = new GameObject("EventSystem");
        es.AddComponent<EventSystem>();
        es.AddComponent<InputSystemUIInputModule>();
    }

    static GameObject Child(Transform parent, string name)
    {
        // Passing RectTransform at creation makes the object a UI element from the start;
        // SetParent with false keeps local values instead of preserving world position.
        GameObject o = new GameObject(name, typeof(RectTransform));
        o.transform.SetParent(parent, false);
        return o;
    }

    static void Stretch(RectTransform rt)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// Either input path can report the press, so the toggle works whether the project has the new
    /// Input System, the legacy Input Manager or both enabled.
    /// </summary>
    static bool WasI()
    {
        if (Keyboard.current != null && Keyboard.current.iKey.wasPressedThisFrame) return true;
#if ENABLE_LEGACY_INPUT_MANAGER
        return Input.GetKeyDown(KeyCode.I);
#else
        return false;
#endif
    }
}
