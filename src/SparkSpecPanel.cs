/*
 * Builds and drives a row of seven clickable HUD spec buttons, one SparkSpecPanel per button, each
 * holding its own phase timer and visuals. BuildHud removes any previous cells and creates fresh
 * ones. BuildCell gives each panel its durations and button texture, calls Build to create the
 * child graphics, then hands the cell to SparkHudDrag. Enabled panels register in the static Alive
 * list, which the static click helpers scan to find the slot under the cursor and call
 * ActivateFromSlot. From then on, LateUpdate advances the phase, eases the press offset and
 * repaints the fill, icon, shade and outline each frame.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// HUD特技スロット（ボタン7枚：Aquila / Boost / Slide / Drone / Repair / Silo / Atom）。
/// ドラッグで移動でき、配置は SparkHudDrag に渡したキーで保存する。
/// スロットのクリックで発動する。
/// 発動で稼働表示 → 終了でCOOLDOWN（上から消えていくラジアル）→ 準備完了パルス → READY。
/// </summary>
public class SparkSpecPanel : MonoBehaviour
{
    /// <summary>このスロットの特技種別。</summary>
    public SparkSpecId specId;

    /// <summary>
    /// Defaults only: BuildCell overwrites activeSeconds and cooldownSeconds in every branch, while
    /// readyPulseSeconds keeps this value unless changed on the component.
    /// </summary>
    public float activeSeconds = 20f;
    public float cooldownSeconds = 12f;
    public float readyPulseSeconds = 0.45f;

    /// <summary>
    /// GameObject names given to the cells; BuildHud, HasIndependentSlots and DestroyChild find
    /// cells through these exact strings.
    /// </summary>
    const string RootName  = "SpecHud";
    const string SlideName = "Spec_Slide";
    const string DroneName = "Spec_Drone";
    const string BoostName = "Spec_Boost";
    const string SiloName  = "Spec_Silo";
    const string AtomName  = "Spec_Atom";
    const string AquilaName = "Spec_Aquila";
    const string RepairName = "Spec_Repair";

    /// <summary>
    /// Resources paths passed to Resources.Load as Texture2D; BtnSprite also compares against them
    /// to pick which cache field to use.
    /// </summary>
    const string SlideBtnResource  = "SPARK/spec_slide_btn";
    const string DroneBtnResource  = "SPARK/spec_drone_btn";
    const string BoostBtnResource  = "SPARK/spec_boost_btn";
    const string SiloBtnResource   = "SPARK/spec_silo_btn";
    const string AtomBtnResource   = "SPARK/spec_atom_btn";
    const string AquilaBtnResource  = "SPARK/spec_round_btn";
    const string RepairBtnResource  = "SPARK/spec_repair_btn";
    /// <summary>
    /// Save keys handed to SparkHudDrag.Attach, one per cell, so each button keeps its own
    /// placement.
    /// </summary>
    const string PrefSlide = "spark.hud.spec.slide";
    const string PrefDrone = "spark.hud.spec.drone";
    const string PrefBoost = "spark.hud.spec.boost";
    const string PrefSilo  = "spark.hud.spec.silo";
    const string PrefAtom  = "spark.hud.spec.atom";
    const string PrefAquila = "spark.hud.spec.aquila";
    const string PrefRepair = "spark.hud.spec.repair";

    /// <summary>
    /// Outline colours chosen per spec by OutlineColor; the Repair and Atom visuals use theirs as
    /// the base colour and tint it by state.
    /// </summary>
    static readonly Color SlideRingColor = new Color(1f, 0.78f, 0.22f, 1f);
    static readonly Color DroneRingColor = new Color(0.25f, 0.85f, 1f, 1f);
    static readonly Color BoostRingColor = new Color(0.20f, 0.95f, 0.35f, 1f);
    static readonly Color SiloRingColor  = new Color(1f, 0.12f, 0.10f, 1f);
    static readonly Color AtomRingColor  = new Color(1f, 0.55f, 0.08f, 1f);
    static readonly Color AquilaRingColor = new Color(1f, 0.35f, 0.75f, 1f);
    static readonly Color RepairRingColor = new Color(0.35f, 0.95f, 0.40f, 1f);

    const float CellSize = 72f;

    /// <summary>スロット枠の大きさ（UI px）。</summary>
    const float SpecRectW = 104f;
    const float SpecRectH = 64f;

    /// <summary>長押し中の押し込み深さ（UI px、下方向）。</summary>
    const float PressDepth = 6f;

    /// <summary>
    /// Ready accepts clicks; Active and Cooldown count down _phaseLeft; ReadyPulse is a short glow
    /// before returning to Ready.
    /// </summary>
    enum Phase { Ready, Active, Cooldown, ReadyPulse }

    /// <summary>
    /// Stroke width in UI px for the outline graphic built in Build.
    /// </summary>
    const float RingThickness = 2.25f;

    /// <summary>
    /// Panels currently enabled, maintained by OnEnable/OnDisable; FindUnderPointer scans it in
    /// insertion order and the first hit wins.
    /// </summary>
    static readonly List<SparkSpecPanel> Alive = new List<SparkSpecPanel>(6);

    // ボタン用スプライトのキャッシュ
    static Sprite _slideSprite;
    static Sprite _droneSprite;
    static Sprite _boostSprite;
    static Sprite _siloSprite;
    static Sprite _atomSprite;
    static Sprite _aquilaSprite;
    static Sprite _repairSprite;
    static Sprite _circleSprite;

    /// <summary>後方互換用。何もしない。</summary>
    public static void Ensure(Transform holo)
    {
        // 後方互換：第1引数は旧 screenHolo（Screen_SpecOverlay）。新規は BuildHud を直接呼ぶ。
    }

    /// <summary>
    /// HUD を作り直す。古い Spec_* / Slide/Drone/Boost などの子は必ず破棄してから
    /// 全スロットを作る。
    /// </summary>
    public static void BuildHud(RectTransform parent)
    {
        // Both the current Spec_* names and the bare spec names are cleared, so a rebuild never
        // leaves two buttons for one spec. Each call removes only the first child that
        // Transform.Find returns for that name.
        DestroyChild(parent, RootName);
        DestroyChild(parent, SlideName);
        DestroyChild(parent, DroneName);
        DestroyChild(parent, BoostName);
        DestroyChild(parent, SiloName);
        DestroyChild(parent, AtomName);
        DestroyChild(parent, AquilaName);
        DestroyChild(parent, RepairName);
        DestroyChild(parent, "Slide");
        DestroyChild(parent, "Drone");
        DestroyChild(parent, "Boost");
        DestroyChild(parent, "Silo");
        DestroyChild(parent, "Atom");
        DestroyChild(parent, "Aquila");
        DestroyChild(parent, "Repair");

        // Clearing the caches makes the new cells load their button textures again instead of
        // reusing sprites from the previous build.
        _slideSprite = null;
        _droneSprite = null;
        _boostSprite = null;
        _siloSprite  = null;
        _atomSprite  = null;
        _aquilaSprite = null;
        _repairSprite = null;

        // Default positions step by 0.14 along x from 0.12 to 0.96 at a shared y of -0.55. Each is
        // passed to SparkHudDrag.Attach together with that cell's save key.
        BuildCell(parent, SparkSpecId.Aquila, PrefAquila, new Vector2(0.12f, -0.55f));
        BuildCell(parent, SparkSpecId.Boost, PrefBoost, new Vector2(0.26f, -0.55f));
        BuildCell(parent, SparkSpecId.Slide, PrefSlide, new Vector2(0.40f, -0.55f));
        BuildCell(parent, SparkSpecId.Drone, PrefDrone, new Vector2(0.54f, -0.55f));
        BuildCell(parent, SparkSpecId.Repair, PrefRepair, new Vector2(0.68f, -0.55f));
        BuildCell(parent, SparkSpecId.Silo,  PrefSilo,  new Vector2(0.82f, -0.55f));
        BuildCell(parent, SparkSpecId.Atom,  PrefAtom,  new Vector2(0.96f, -0.55f));

        // シャトルがあれば VLS デッキ・修理ベイ・船体を先に用意する。
        var ship = Object.FindAnyObjectByType<ShuttleFlightController>();
        // Without a shuttle in the scene, the cells are still built and the ship-side objects are
        // skipped.
        if (ship != null)
        {
            SparkVlsSalvoController.EnsureDeck(ship.transform);
            SparkRepairSwarmController.EnsureBay(ship.transform);
            SparkShipHull.Ensure(ship.transform);
        }
    }

    /// <summary>全スロットが揃っているか。</summary>
    public static bool HasIndependentSlots(RectTransform parent)
    {
        // Requires every one of the seven Spec_* children; a null parent or children with only the
        // bare names give false.
        return parent != null
            && parent.Find(SlideName) != null
            && parent.Find(DroneName) != null
            && parent.Find(BoostName) != null
            && parent.Find(SiloName)  != null
            && parent.Find(AtomName)  != null
            && parent.Find(AquilaName) != null
            && parent.Find(RepairName) != null;
    }

    /// <summary>
    /// Uses DestroyImmediate rather than Destroy so that a later Find in the same frame, such as in
    /// HasIndependentSlots or a second BuildHud, cannot see the old object.
    /// </summary>
    static void DestroyChild(Transform parent, string name)
    {
        if (parent == null)
        {
            return;
        }
        var t = parent.Find(name);
        if (t != null)
        {
            Object.DestroyImmediate(t.gameObject);
        }
    }

    /// <summary>
    /// Creates one centred cell of SpecRectW by SpecRectH and configures its panel before Build
    /// runs, because Build reads specId and _btnResource.
    /// </summary>
    static void BuildCell(RectTransform parent, SparkSpecId id, string prefKey, Vector2 defaultNorm)
    {
        var go = new GameObject(CellName(id), typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var cellRt = go.GetComponent<RectTransform>();
        cellRt.anchorMin = new Vector2(0.5f, 0.5f);
        cellRt.anchorMax = new Vector2(0.5f, 0.5f);
        cellRt.pivot     = new Vector2(0.5f, 0.5f);
        cellRt.sizeDelta = new Vector2(SpecRectW, SpecRectH);

        // If the parent is active, AddComponent runs OnEnable at once, so the panel is already in
        // Alive; FindUnderPointer skips it until Build sets _rootRt.
        var panel = go.AddComponent<SparkSpecPanel>();
        panel.specId = id;
        if (id == SparkSpecId.Slide)
        {
            panel._btnResource    = SlideBtnResource;
            panel.activeSeconds   = 20f;
            panel.cooldownSeconds = 14f;
        }
        else if (id == SparkSpecId.Drone)
        {
            panel._btnResource    = DroneBtnResource;
            panel.activeSeconds   = 20f;
            panel.cooldownSeconds = 12f;
        }
        else if (id == SparkSpecId.Silo)
        {
            panel._btnResource    = SiloBtnResource;
            // The Silo active time follows the VLS controller's launch window, and
            // ActivateFromSlot reads the same value again on launch.
            panel.activeSeconds   = SparkVlsSalvoController.LaunchWindowSeconds;
            panel.cooldownSeconds = 10f;
        }
        else if (id == SparkSpecId.Atom)
        {
            panel._btnResource    = AtomBtnResource;
            panel.activeSeconds   = 8f;
            // The Atom cooldown shown here is the controller's value, but once running,
            // TickAtomPhase drives the Atom timers from the controller's UI state.
            panel.cooldownSeconds = SparkAtomBombController.CooldownDuration;
        }
        else if (id == SparkSpecId.Aquila)
        {
            panel._btnResource    = AquilaBtnResource;
            // Aquila never times out on its own; TickPhase keeps it Active only while
            // SparkAquilaWeaponLink.Linked is true, so these two values are not counted down.
            panel.activeSeconds   = 99999f;
            panel.cooldownSeconds = 0.1f;
        }
        else if (id == SparkSpecId.Repair)
        {
            panel._btnResource    = RepairBtnResource;
            panel.activeSeconds   = 15f;
            panel.cooldownSeconds = 16f;
        }
        else
        {
            // Boost, and any id not matched above, gets the Boost texture and 5 s / 5 s timings,
            // matching CellName's fallback to BoostName.
            panel._btnResource    = BoostBtnResource;
            panel.activeSeconds   = 5f;
            panel.cooldownSeconds = 5f;
        }
        // Build comes before Attach so the child graphics exist under cellRt when the drag handler
        // is added.
        panel.Build(cellRt);
        SparkHudDrag.Attach(cellRt, prefKey, defaultNorm);
    }

    /// <summary>
    /// Maps a spec to its GameObject name; ids not listed return BoostName.
    /// </summary>
    static string CellName(SparkSpecId id)
    {
        if (id == SparkSpecId.Slide)
        {
            return SlideName;
        }
        if (id == SparkSpecId.Drone)
        {
            return DroneName;
        }
        if (id == SparkSpecId.Silo)
        {
            return SiloName;
        }
        if (id == SparkSpecId.Atom)
        {
            return AtomName;
        }
        if (id == SparkSpecId.Aquila)
        {
            return AquilaName;
        }
        if (id == SparkSpecId.Repair)
        {
            return RepairName;
        }
        return BoostName;
    }

    // ---------------------------------------------------------------
    // 発動ハブ
    // ---------------------------------------------------------------
    /// <summary>
    /// クリック判定。ドラッグ中でなければカーソル直下のスロットを発動する。
    /// </summary>
    public static bool TryHandleSceneClick()
    {
        // 左ドラッグで誰かがカーソルを保持中はスロット発動しない（ドラッグ→ボタン発動の誤爆防止）
        if (SparkHudDrag.AnyDragging)
        {
            return false;
        }
        // Returns true only when a slot was under the cursor and ActivateFromSlot was called; the
        // slot itself may still refuse to launch.
        return TryActivateAtPointer();
    }

    /// <summary>現在のスクリーンカーソルがいずれかのスロット上にあるか</summary>
    public static bool IsPointerOverSlot()
    {
        // A hit-test only: it uses the same lookup as activation but does not change any slot.
        return FindUnderPointer() != null;
    }

    /// <summary>デバッグ・後方互換：カーソル直下のスロットを発動</summary>
    public static bool TryActivateAtPointer()
    {
        // Unlike TryHandleSceneClick, this does not check SparkHudDrag.AnyDragging.
        var slot = FindUnderPointer();
        if (slot == null)
        {
            return false;
        }
        slot.ActivateFromSlot();
        return true;
    }

    /// <summary>カーソル直下のスロットを発動する</summary>
    public static void ActivateLiveSlot()
    {
        // Same lookup and activation as TryActivateAtPointer, without reporting whether a slot was
        // hit.
        var slot = FindUnderPointer();
        if (slot != null)
        {
            slot.ActivateFromSlot();
        }
    }

    /// <summary>
    /// The cursor is read once per call and tested against each registered panel's root rect;
    /// destroyed or unbuilt panels are skipped.
    /// </summary>
    static SparkSpecPanel FindUnderPointer()
    {
        var screen = ReadMouseScreen();
        for (int i = 0; i < Alive.Count; i++)
        {
            var slot = Alive[i];
            if (slot == null || slot._rootRt == null)
            {
                continue;
            }
            // Passing a null camera means screen points are treated as Screen Space - Overlay
            // coordinates.
            if (!RectTransformUtility.RectangleContainsScreenPoint(slot._rootRt, screen, null))
            {
                continue;
            }
            if (slot.IsHit(screen))
            {
                return slot;
            }
        }
        return null;
    }

    /// <summary>
    /// Converts the screen point into the root's local space and tests it against the root rect;
    /// false when there is no root yet or the conversion fails.
    /// </summary>
    bool IsHit(Vector2 screen)
    {
        if (_rootRt == null)
        {
            return false;
        }
        Vector2 local;
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_rootRt, screen, null, out local))
        {
            return false;
        }
        return _rootRt.rect.Contains(local);
    }

    /// <summary>
    /// The Contains check keeps a panel from being listed twice when it is enabled again.
    /// </summary>
    void OnEnable()
    {
        if (!Alive.Contains(this))
        {
            Alive.Add(this);
        }
    }

    void OnDisable()
    {
        Alive.Remove(this);
    }

    // ---------------------------------------------------------------
    // 進捗・押下演出
    // ---------------------------------------------------------------

    Phase _phase;
    float _phaseLeft;
    float _phaseTotal;
    float _pressAmt;

    /// <summary>
    /// Order matters: the phase is updated first so that TickPress sees the current Active state,
    /// and ApplyVisual draws from both results in the same frame.
    /// </summary>
    void LateUpdate()
    {
        TickPhase(Time.deltaTime);
        TickPress(Time.deltaTime);
        ApplyVisual();
    }

    /// <summary>
    /// Handles a click on this slot. Atom and Aquila have their own flows; the other specs only
    /// launch from Ready and only enter Active when the game-side call reports success.
    /// </summary>
    public void ActivateFromSlot()
    {
        if (specId == SparkSpecId.Atom)
        {
            // Full press offset is applied at once as click feedback; TickPress eases it back to 0
            // when the slot does not turn Active.
            _pressAmt = 1f;
            ApplyPressPose(1f);

            // While a bomb can be detonated by hand, a click detonates it and never launches a new
            // one.
            if (SparkAtomBombController.CanManualDetonate)
            {
                SparkAtomBombController.TryManualDetonate();
                return;
            }

            // Realigns the button when the controller already reports Ready but this panel still
            // shows Active or Cooldown, so the click below is not rejected.
            if (SparkAtomBombController.Ui == SparkAtomBombController.UiStage.Ready && _phase != Phase.Ready && _phase != Phase.ReadyPulse)
            {
                _phase = Phase.Ready;
                _phaseLeft = 0f;
            }

            // A launch needs both the panel in Ready and the controller not busy.
            if (_phase != Phase.Ready || SparkAtomBombController.IsBusy)
            {
                return;
            }

            var ship = Object.FindAnyObjectByType<ShuttleFlightController>();
            if (ship == null)
            {
                return;
            }

            // The phase changes only after TryLaunch succeeds; its 8 s timer is replaced by
            // TickAtomPhase as soon as the controller reports Ascent or Dive.
            if (!SparkAtomBombController.TryLaunch(ship.transform))
            {
                return;
            }

            BeginPhase(Phase.Active, Mathf.Max(0.1f, activeSeconds));
            return;
        }

        if (specId == SparkSpecId.Aquila)
        {
            // Pressed feel on every click, including the click that unlinks.
            _pressAmt = 1f;
            ApplyPressPose(1f);

            // Acts as a toggle: a second click while linked unlinks and returns to Ready with no
            // cooldown.
            if (_phase == Phase.Active || SparkAquilaWeaponLink.Linked)
            {
                // 連動中なら再クリックで解除
                SparkAquilaWeaponLink.SetLinked(false);
                _phase = Phase.Ready;
                _phaseLeft = 0f;
                ApplyVisual();
                return;
            }

            // Reached only when not linked and not Active, so this rejects a click during Cooldown
            // or ReadyPulse.
            if (_phase != Phase.Ready)
            {
                return;
            }

            // Linking first and then entering Active keeps TickPhase from dropping the phase back
            // to Ready on the next frame.
            SparkAquilaWeaponLink.SetLinked(true);
            BeginPhase(Phase.Active, Mathf.Max(0.1f, activeSeconds));
            return;
        }

        // Checked before the press pose, so a click on a busy slot gives no press feedback.
        if (_phase != Phase.Ready)
        {
            return;
        }

        _pressAmt = 1f;
        ApplyPressPose(1f);

        // Every remaining spec acts on the shuttle, so without one the click is ignored after the
        // press feedback.
        var flight = Object.FindAnyObjectByType<ShuttleFlightController>();
        if (flight == null)
        {
            return;
        }

        // active starts from activeSeconds and is replaced per spec by the real duration the game
        // reports once the launch succeeds.
        bool launched = false;
        float active = Mathf.Max(0.1f, activeSeconds);

        if (specId == SparkSpecId.Slide)
        {
            launched = flight.TryStartSlide();
            if (launched)
            {
                // The ring then drains over the shuttle's own slide time rather than the cell's
                // configured 20 s.
                active = Mathf.Max(0.1f, flight.slideDuration);
            }
        }
        else if (specId == SparkSpecId.Drone)
        {
            launched = SparkDroneSwarmController.TryLaunch(flight.transform);
        }
        else if (specId == SparkSpecId.Boost)
        {
            launched = flight.TryStartBoost();
            if (launched)
            {
                // Boost reports its total active time after starting, which replaces the cell's 5
                // s value.
                active = Mathf.Max(0.1f, flight.BoostActiveTotal);
            }
        }
        else if (specId == SparkSpecId.Silo)
        {
            launched = SparkVlsSalvoController.TryLaunch(flight.transform);
            if (launched)
            {
                active = Mathf.Max(0.1f, SparkVlsSalvoController.LaunchWindowSeconds);
            }
        }
        else if (specId == SparkSpecId.Repair)
        {
            launched = SparkRepairSwarmController.TryLaunch(flight.transform);
            if (launched)
            {
                // Repair uses a fixed 15 s here, equal to the value BuildCell set.
                active = 15f;
            }
        }

        // A refused launch leaves the slot in Ready so it can be tried again at once.
        if (!launched)
        {
            return;
        }

        BeginPhase(Phase.Active, active);
    }

    /// <summary>
    /// Starts a timed phase; _phaseTotal is at least 0.01 s, so the left/total ratios in the
    /// visuals never divide by zero.
    /// </summary>
    void BeginPhase(Phase phase, float seconds)
    {
        _phase = phase;
        _phaseTotal = Mathf.Max(0.01f, seconds);
        _phaseLeft = _phaseTotal;
    }

    /// <summary>
    /// Moves through Active → Cooldown → ReadyPulse → Ready for timed specs. Example for Boost:
    /// BoostActiveTotal seconds Active, then 5 s Cooldown, then 0.45 s ReadyPulse, then Ready.
    /// </summary>
    void TickPhase(float dt)
    {
        if (specId == SparkSpecId.Atom)
        {
            TickAtomPhase();
            return;
        }

        if (specId == SparkSpecId.Aquila)
        {
            // Aquila mirrors the link flag rather than a timer, so linking from elsewhere also
            // lights the button.
            if (SparkAquilaWeaponLink.Linked)
            {
                if (_phase != Phase.Active)
                {
                    BeginPhase(Phase.Active, Mathf.Max(0.1f, activeSeconds));
                }
                return;
            }

            // Once the link drops, Aquila goes straight to Ready with no cooldown or pulse.
            if (_phase == Phase.Active)
            {
                _phase = Phase.Ready;
                _phaseLeft = 0f;
            }
            return;
        }

        // Ready does not count, so _phaseLeft stays where it was until the next BeginPhase.
        if (_phase == Phase.Ready)
        {
            return;
        }

        // Each new phase restarts from its full length; the time that overshot zero in this frame
        // is not carried into it.
        _phaseLeft -= dt;
        if (_phaseLeft > 0f)
        {
            return;
        }

        // Each duration is floored (0.1 s for cooldown, 0.05 s for the pulse) so a zero setting
        // still shows a brief stage.
        if (_phase == Phase.Active)
        {
            BeginPhase(Phase.Cooldown, Mathf.Max(0.1f, cooldownSeconds));
        }
        else if (_phase == Phase.Cooldown)
        {
            BeginPhase(Phase.ReadyPulse, Mathf.Max(0.05f, readyPulseSeconds));
        }
        else if (_phase == Phase.ReadyPulse)
        {
            // Set directly, without BeginPhase, because Ready uses no timer.
            _phase = Phase.Ready;
        }
    }

    /// <summary>Atom は稼働状態をコントローラから読む。</summary>
    void TickAtomPhase()
    {
        // The Atom phase is read from SparkAtomBombController.Ui each frame rather than counted
        // here, so the button follows the controller even when it changes stage on its own.
        var ui = SparkAtomBombController.Ui;

        // Ascent and Dive both show as Active; _phaseTotal is fixed at 1 so the controller's
        // remaining fraction can be stored directly in _phaseLeft.
        if (ui == SparkAtomBombController.UiStage.Ascent || ui == SparkAtomBombController.UiStage.Dive)
        {
            if (_phase != Phase.Active)
            {
                BeginPhase(Phase.Active, 1f);
            }
            _phaseLeft = SparkAtomBombController.UiFillRemaining;
            _phaseTotal = 1f;
            return;
        }

        // On entering Cooldown, the total becomes the controller's cooldown duration.
        if (ui == SparkAtomBombController.UiStage.Cooldown)
        {
            if (_phase != Phase.Cooldown)
            {
                BeginPhase(Phase.Cooldown, SparkAtomBombController.CooldownDuration);
            }
            // The controller's remaining fraction is scaled back into seconds; for example, with a
            // 30 s total and 0.5 remaining, _phaseLeft is 15 and the ratio is 0.5.
            _phaseLeft = SparkAtomBombController.UiFillRemaining * Mathf.Max(0.01f, _phaseTotal);
            return;
        }

        // Ready（稼働終了）
        if (_phase == Phase.Active || _phase == Phase.Cooldown)
        {
            // When the controller has left its active and cooldown stages, the panel plays the
            // ready pulse before settling to Ready.
            BeginPhase(Phase.ReadyPulse, Mathf.Max(0.05f, readyPulseSeconds));
        }
        else if (_phase == Phase.ReadyPulse)
        {
            // Only the pulse is counted locally here, using this frame's delta.
            _phaseLeft -= Time.deltaTime;
            if (_phaseLeft <= 0f)
            {
                _phase = Phase.Ready;
            }
        }
    }

    /// <summary>
    /// Eases _pressAmt toward 1 while the slot is down and toward 0 otherwise, then applies the
    /// offset.
    /// </summary>
    void TickPress(float dt)
    {
        if (_faceRt == null)
        {
            return;
        }

        // Only Active holds the button down; Cooldown and ReadyPulse release it.
        bool down = _phase == Phase.Active;
        // For Atom, "down" means the controller is in Ascent or Dive, whatever _phase holds.
        if (specId == SparkSpecId.Atom)
        {
            var ui = SparkAtomBombController.Ui;
            down = ui == SparkAtomBombController.UiStage.Ascent || ui == SparkAtomBombController.UiStage.Dive;
        }

        float target = down ? 1f : 0f;
        // Presses in twice as fast as it releases: 0→1 takes 0.05 s at 20/s, 1→0 takes 0.1 s at
        // 10/s.
        float speed = target > _pressAmt ? 20f : 10f;
        _pressAmt = Mathf.MoveTowards(_pressAmt, target, dt * speed);
        ApplyPressPose(_pressAmt);
    }

    /// <summary>
    /// Moves the face down by up to PressDepth px and sets its scale; the root rect and hit area
    /// stay in place.
    /// </summary>
    void ApplyPressPose(float amt)
    {
        if (_faceRt == null)
        {
            return;
        }
        // Smoothstep on amt, for example 0.5 → 0.5 and 0.25 → 0.156, so the 6 px drop starts and
        // ends gently (about 0.94 px at 0.25).
        float ease = amt * amt * (3f - 2f * amt);

        float scale = 1f;
        // During Atom's Dive stage the face throbs between scale 1.00 and 1.06 on unscaled time,
        // so it keeps moving when the game is paused.
        if (specId == SparkSpecId.Atom && SparkAtomBombController.Ui == SparkAtomBombController.UiStage.Dive)
        {
            scale = 1f + 0.06f * (0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 10f));
        }
        _faceRt.localScale = Vector3.one * scale;
        _faceRt.anchoredPosition = new Vector2(0f, Mathf.Lerp(0f, -PressDepth, ease));
    }

    /// <summary>
    /// Repaints the fill, icon, shade and outline from the current phase; Atom and Repair have
    /// their own versions.
    /// </summary>
    void ApplyVisual()
    {
        // Stops early until Build has created the images.
        if (_fill == null || _icon == null)
        {
            return;
        }

        if (specId == SparkSpecId.Atom)
        {
            ApplyAtomVisual();
            return;
        }

        if (specId == SparkSpecId.Repair)
        {
            ApplyRepairVisual();
            return;
        }

        // These are the Ready values: no fill, a white icon, and a shade that darkens with the
        // press offset up to 0.4 alpha.
        float amount = 0f;
        Color fillCol = new Color(0f, 0f, 0f, 0f);
        Color iconCol = Color.white;
        Color shadeCol = new Color(0f, 0f, 0f, Mathf.Lerp(0f, 0.4f, _pressAmt));

        if (_phase == Phase.Active)
        {
            // During Active, the ring empties as the phase runs out; for example, 5 s left of 20 s
            // gives a fill of 0.25.
            amount = Mathf.Clamp01(_phaseLeft / _phaseTotal);
            fillCol = new Color(0.15f, 0.95f, 0.75f, 0.38f);
            iconCol = new Color(0.92f, 1f, 0.98f, 1f);
        }
        else if (_phase == Phase.Cooldown)
        {
            amount = Mathf.Clamp01(_phaseLeft / _phaseTotal);
            // Silo's cooldown fill is yellow; every other timed spec uses red.
            fillCol = specId == SparkSpecId.Silo
                ? new Color(1f, 0.9f, 0.12f, 0.50f)
                : new Color(1f, 0.06f, 0.02f, 0.72f);
            iconCol = Color.white;
            shadeCol = new Color(0f, 0f, 0f, Mathf.Lerp(0f, 0.2f, _pressAmt));
        }
        else if (_phase == Phase.ReadyPulse)
        {
            // tt rises 0→1→0 over the pulse as a half sine, giving a brief warm tint on the icon
            // and lifting any leftover shade.
            float tt = Mathf.Sin((1f - Mathf.Clamp01(_phaseLeft / _phaseTotal)) * Mathf.PI);
            amount = 0f;
            iconCol = Color.Lerp(Color.white, new Color(1f, 0.95f, 0.75f, 1f), tt * 0.3f);
            shadeCol.a = Mathf.Lerp(shadeCol.a, 0f, tt);
        }

        _fill.fillAmount = amount;
        _fill.color = fillCol;
        _icon.color = iconCol;
        if (_shade != null)
        {
            _shade.color = shadeCol;
        }
        if (_outline != null)
        {
            // The outline is reset to the spec's base colour every frame, unlike the Atom and
            // Repair versions, which vary it by state.
            _outline.color = OutlineColor(specId);
        }
    }

    /// <summary>
    /// Like ApplyVisual, but it also asks the hull whether the ship needs repair, and then pulses
    /// the Ready button green as a prompt.
    /// </summary>
    void ApplyRepairVisual()
    {
        float amount = 0f;
        Color fillCol = new Color(0f, 0f, 0f, 0f);
        Color iconCol = Color.white;
        Color ringCol = RepairRingColor;
        Color shadeCol = new Color(0f, 0f, 0f, Mathf.Lerp(0f, 0.4f, _pressAmt));

        var ship = Object.FindAnyObjectByType<ShuttleFlightController>();
        // No shuttle means no prompt; the button then looks like a plain Ready slot.
        bool needRepair = ship != null && SparkShipHull.ShipNeedsRepair(ship.transform);

        if (_phase == Phase.Active)
        {
            amount = Mathf.Clamp01(_phaseLeft / _phaseTotal);
            fillCol = new Color(0.15f, 0.95f, 0.75f, 0.38f);
            iconCol = new Color(0.92f, 1f, 0.98f, 1f);
            ringCol = Color.Lerp(RepairRingColor, Color.white, 0.25f);
        }
        else if (_phase == Phase.Cooldown)
        {
            amount = Mathf.Clamp01(_phaseLeft / _phaseTotal);
            fillCol = new Color(1f, 0.06f, 0.02f, 0.72f);
            iconCol = Color.white;
            shadeCol = new Color(0f, 0f, 0f, Mathf.Lerp(0f, 0.2f, _pressAmt));
        }
        else if (needRepair && (_phase == Phase.Ready || _phase == Phase.ReadyPulse))
        {
            // Pulse with a period of about 1.14 s (5.5 rad/s); the fill sweeps between 20% and 50%
            // of the ring while waiting.
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 5.5f);
            iconCol = Color.white;
            ringCol = Color.Lerp(RepairRingColor, new Color(0.55f, 1f, 0.55f, 1f), pulse);
            fillCol = new Color(0.20f, 0.95f, 0.40f, Mathf.Lerp(0.10f, 0.32f, pulse));
            amount = Mathf.Lerp(0.20f, 0.50f, pulse);
        }

        _fill.fillAmount = amount;
        _fill.color = fillCol;
        _icon.color = iconCol;
        if (_shade != null)
        {
            _shade.color = shadeCol;
        }
        if (_outline != null)
        {
            _outline.color = ringCol;
        }
    }

    /// <summary>
    /// Visuals come from the controller's UI stage and remaining fraction; _phase is used only for
    /// the ready pulse.
    /// </summary>
    void ApplyAtomVisual()
    {
        var ui = SparkAtomBombController.Ui;
        // The controller's remaining fraction goes straight into fillAmount during Ascent, Dive
        // and Cooldown.
        float fill = SparkAtomBombController.UiFillRemaining;

        Color fillCol = new Color(0f, 0f, 0f, 0f);
        Color iconCol = Color.white;
        Color ringCol = AtomRingColor;
        Color shadeCol = new Color(0f, 0f, 0f, Mathf.Lerp(0f, 0.35f, _pressAmt));

        if (ui == SparkAtomBombController.UiStage.Ascent)
        {
            fillCol = new Color(0.2f, 0.85f, 1f, 0.42f);
            iconCol = new Color(0.85f, 0.95f, 1f, 1f);
            ringCol = new Color(1f, 0.45f, 0.08f, 0.55f);
        }
        else if (ui == SparkAtomBombController.UiStage.Dive)
        {
            var pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 10f);
            fillCol = new Color(1f, 0.55f, 0.08f, Mathf.Lerp(0.35f, 0.55f, pulse));
            iconCol = Color.Lerp(new Color(1f, 0.9f, 0.75f, 1f), Color.white, pulse);
            ringCol = Color.Lerp(new Color(1f, 0.35f, 0.05f, 0.7f), new Color(1f, 0.75f, 0.2f, 1f), pulse);
        }
        else if (ui == SparkAtomBombController.UiStage.Cooldown)
        {
            fillCol = new Color(1f, 0.35f, 0.05f, 0.55f);
            iconCol = new Color(0.75f, 0.75f, 0.75f, 1f);
            ringCol = new Color(1f, 0.4f, 0.08f, 0.4f);
            shadeCol = new Color(0f, 0f, 0f, 0.25f);
        }
        else if (_phase == Phase.ReadyPulse)
        {
            // Same half-sine pulse as the other slots, but the fill is forced to 0 so no leftover
            // ring shows.
            var t = Mathf.Sin((1f - Mathf.Clamp01(_phaseLeft / _phaseTotal)) * Mathf.PI);
            fill = 0f;
            iconCol = Color.Lerp(Color.white, new Color(1f, 0.85f, 0.45f, 1f), t * 0.35f);
        }

        _fill.fillAmount = fill;
        _fill.color = fillCol;
        _icon.color = iconCol;
        if (_shade != null)
        {
            _shade.color = shadeCol;
        }
        if (_outline != null)
        {
            _outline.color = ringCol;
        }
    }

    // ---------------------------------------------------------------
    // UI 構築
    // ---------------------------------------------------------------

    RectTransform _faceRt;
    Image _icon;
    Image _fill;
    Image _shade;
    Image _hit;
    RectTransform _rootRt;
    SparkRectOutlineGraphic _outline;
    string _btnResource;

    /// <summary>
    /// Builds the slot's child graphics: an almost clear hit image and SparkSpecSlot on the root,
    /// then a Face child holding Icon, Outline, CooldownFill and PressShade. Later siblings draw
    /// over earlier ones, so the fill and shade overlay the icon and outline.
    /// </summary>
    void Build(RectTransform rootRt)
    {
        _rootRt = rootRt;
        // Fixed to true here, so the icon fills the cell with no padding and a rectangular outline
        // is used.
        bool useRoundBtnAsset = true;

        // レールやラベルは作らない（アイコン図形単体）。
        rootRt.sizeDelta = new Vector2(SpecRectW, SpecRectH);

        // Removes any RectMask2D on the root so it cannot clip the face while it is pressed down.
        var legacyMask = rootRt.GetComponent<RectMask2D>();
        if (legacyMask != null)
        {
            Object.DestroyImmediate(legacyMask);
        }

        // タップ判定（ほぼ透明）
        _hit = rootRt.gameObject.AddComponent<Image>();
        // Alpha 0.01 keeps the image in raycasts while leaving it close to invisible.
        _hit.sprite = useRoundBtnAsset ? null : CircleSprite();
        _hit.color = new Color(1f, 1f, 1f, 0.01f);
        _hit.raycastTarget = true;
        // SparkSpecSlot is bound to this panel on the same object as the hit image.
        rootRt.gameObject.AddComponent<SparkSpecSlot>().Bind(this, true);

        // 押下演出用の顔（押下中に沈み込む本体）
        var faceGo = new GameObject("Face", typeof(RectTransform));
        faceGo.transform.SetParent(rootRt, false);
        // The face stretches to the full root with a centre pivot, so ApplyPressPose can move and
        // scale it as one unit.
        _faceRt = faceGo.GetComponent<RectTransform>();
        _faceRt.anchorMin = Vector2.zero;
        _faceRt.anchorMax = Vector2.one;
        _faceRt.offsetMin = Vector2.zero;
        _faceRt.offsetMax = Vector2.zero;
        _faceRt.pivot = new Vector2(0.5f, 0.5f);

        // 本体アイコン
        _icon = MakeImage(_faceRt, "Icon", Color.white);
        // Clears this spec's cached sprite so the BtnSprite call below loads the texture again.
        if (specId == SparkSpecId.Silo)
        {
            _siloSprite = null;
        }
        if (specId == SparkSpecId.Slide)
        {
            _slideSprite = null;
        }
        if (specId == SparkSpecId.Drone)
        {
            _droneSprite = null;
        }
        if (specId == SparkSpecId.Boost)
        {
            _boostSprite = null;
        }
        if (specId == SparkSpecId.Atom)
        {
            _atomSprite = null;
        }
        if (specId == SparkSpecId.Aquila)
        {
            _aquilaSprite = null;
        }
        if (specId == SparkSpecId.Repair)
        {
            _repairSprite = null;
        }
        // Falls back to the generated circle when the texture cannot be loaded.
        _icon.sprite = BtnSprite(_btnResource);
        _icon.preserveAspect = true;
        _icon.type = Image.Type.Simple;
        var iconRt = _icon.rectTransform;
        iconRt.anchorMin = Vector2.zero;
        iconRt.anchorMax = Vector2.one;
        // Padding is 0 px, as useRoundBtnAsset is set to true above.
        float iconPad = useRoundBtnAsset ? 0f : 3f;
        iconRt.offsetMin = new Vector2(iconPad, iconPad);
        iconRt.offsetMax = new Vector2(-iconPad, -iconPad);
        iconRt.localScale = Vector3.one;
        _icon.raycastTarget = false;

        // 外周リング（円形 ring スプライトは使わない＝矩形の四角だけ）
        if (useRoundBtnAsset)
        {
            // The outline colour set here is repainted every frame by the visual methods.
            _outline = MakeRectOutline(_faceRt, "Outline", OutlineColor(specId), RingThickness);
        }
        else
        {
            var ringGo = new GameObject("Ring", typeof(RectTransform));
            ringGo.transform.SetParent(_faceRt, false);
            var ringRt = ringGo.GetComponent<RectTransform>();
            ringRt.anchorMin = Vector2.zero;
            ringRt.anchorMax = Vector2.one;
            ringRt.offsetMin = Vector2.zero;
            ringRt.offsetMax = Vector2.zero;
            var ring = ringGo.AddComponent<SparkSightRingGraphic>();
            ring.raycastTarget = false;
            ring.Thickness = RingThickness;
            ring.color = OutlineColor(specId);
        }

        // クールダウンの上塗り（上から消えるラジアル）
        _fill = MakeImage(_faceRt, "CooldownFill", new Color(0f, 0f, 0f, 0f));
        // A filled radial image over a circle sprite; ApplyVisual sets fillAmount from the phase
        // ratio.
        _fill.sprite = CircleSprite();
        _fill.type = Image.Type.Filled;
        // Radial360 starting at the top, clockwise; a shrinking fillAmount gives the countdown
        // ring.
        _fill.fillMethod = Image.FillMethod.Radial360;
        _fill.fillOrigin = (int)Image.Origin360.Top;
        _fill.fillClockwise = true;
        _fill.fillAmount = 0f;
        var fillRt = _fill.rectTransform;
        // Stretched over the whole face.
        fillRt.anchorMin = useRoundBtnAsset ? Vector2.zero : new Vector2(0.06f, 0.06f);
        fillRt.anchorMax = useRoundBtnAsset ? Vector2.one : new Vector2(0.94f, 0.94f);
        fillRt.offsetMin = Vector2.zero;
        fillRt.offsetMax = Vector2.zero;
        _fill.raycastTarget = false;

        // 押下中の黒ベール（アセットボタン経路では丸スプライトを敷かない）
        _shade = MakeImage(_faceRt, "PressShade", new Color(0f, 0f, 0f, 0f));
        // No sprite, so the shade is a plain rectangle whose alpha ApplyVisual varies.
        _shade.sprite = useRoundBtnAsset ? null : CircleSprite();
        var shadeRt = _shade.rectTransform;
        shadeRt.anchorMin = useRoundBtnAsset ? Vector2.zero : new Vector2(0.06f, 0.06f);
        shadeRt.anchorMax = useRoundBtnAsset ? Vector2.one : new Vector2(0.94f, 0.94f);
        shadeRt.offsetMin = Vector2.zero;
        shadeRt.offsetMax = Vector2.zero;
        _shade.raycastTarget = false;

        // 初期状態は READY
        _phase = Phase.Ready;
        // Starts at rest, and ApplyVisual draws the Ready look at once instead of waiting for the
        // first LateUpdate.
        _pressAmt = 0f;
        ApplyPressPose(0f);
        ApplyVisual();
    }

    /// <summary>
    /// Base outline colour per spec; ids not listed get the Boost colour.
    /// </summary>
    static Color OutlineColor(SparkSpecId id)
    {
        if (id == SparkSpecId.Slide)
        {
            return SlideRingColor;
        }
        if (id == SparkSpecId.Drone)
        {
            return DroneRingColor;
        }
        if (id == SparkSpecId.Silo)
        {
            return SiloRingColor;
        }
        if (id == SparkSpecId.Atom)
        {
            return AtomRingColor;
        }
        if (id == SparkSpecId.Aquila)
        {
            return AquilaRingColor;
        }
        if (id == SparkSpecId.Repair)
        {
            return RepairRingColor;
        }
        return BoostRingColor;
    }

    /// <summary>
    /// Creates a full-stretch outline child that ignores raycasts, so clicks reach the root's hit
    /// image.
    /// </summary>
    static SparkRectOutlineGraphic MakeRectOutline(Transform parent, string name, Color color, float thickness)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rt = go.GetComponent<RectTransform>();
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
        var g = go.AddComponent<SparkRectOutlineGraphic>();
        g.raycastTarget = false;
        g.color = color;
        g.Thickness = thickness;
        return g;
    }

    /// <summary>
    /// Creates a child Image with raycasts turned off; the caller sets its sprite and layout.
    /// </summary>
    static Image MakeImage(Transform parent, string name, Color color)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var img = go.AddComponent<Image>();
        img.color = color;
        img.raycastTarget = false;
        return img;
    }

    /// <summary>ボタン用スプライト（読み込めなければ円スプライト）。</summary>
    static Sprite BtnSprite(string resource)
    {
        // One cache field per resource path. A failed load stores null, so the load is tried again
        // on the next call while the circle is returned.
        if (resource == SlideBtnResource)
        {
            if (_slideSprite != null)
            {
                return _slideSprite;
            }
            _slideSprite = LoadRoundBtn(resource);
            return _slideSprite != null ? _slideSprite : CircleSprite();
        }
        if (resource == BoostBtnResource)
        {
            if (_boostSprite != null)
            {
                return _boostSprite;
            }
            _boostSprite = LoadRoundBtn(resource);
            return _boostSprite != null ? _boostSprite : CircleSprite();
        }
        if (resource == SiloBtnResource)
        {
            if (_siloSprite != null)
            {
                return _siloSprite;
            }
            _siloSprite = LoadRoundBtn(resource);
            return _siloSprite != null ? _siloSprite : CircleSprite();
        }
        if (resource == AtomBtnResource)
        {
            if (_atomSprite != null)
            {
                return _atomSprite;
            }
            _atomSprite = LoadRoundBtn(resource);
            return _atomSprite != null ? _atomSprite : CircleSprite();
        }
        if (resource == AquilaBtnResource)
        {
            if (_aquilaSprite != null)
            {
                return _aquilaSprite;
            }
            _aquilaSprite = LoadRoundBtn(resource);
            return _aquilaSprite != null ? _aquilaSprite : CircleSprite();
        }
        if (resource == RepairBtnResource)
        {
            if (_repairSprite != null)
            {
                return _repairSprite;
            }
            _repairSprite = LoadRoundBtn(resource);
            return _repairSprite != null ? _repairSprite : CircleSprite();
        }
        // Any path not matched above, including the Drone path, uses the Drone cache field.
        if (_droneSprite != null)
        {
            return _droneSprite;
        }
        _droneSprite = LoadRoundBtn(resource);
        return _droneSprite != null ? _droneSprite : CircleSprite();
    }

    /// <summary>
    /// Loads the texture and wraps the whole image in a sprite; returns null when the resource is
    /// missing.
    /// </summary>
    static Sprite LoadRoundBtn(string resource)
    {
        var tex = Resources.Load<Texture2D>(resource);
        if (tex == null)
        {
            return null;
        }
        // Centre pivot, 100 px per unit, no extrusion and a full-rect mesh, so the quad covers the
        // whole texture.
        return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f),
            100f, 0, SpriteMeshType.FullRect);
    }

    /// <summary>
    /// Builds the 128×128 white disc once and caches it for every later call.
    /// </summary>
    static Sprite CircleSprite()
    {
        if (_circleSprite != null)
        {
            return _circleSprite;
        }
        const int s = 128;
        var tex = new Texture2D(s, s, TextureFormat.RGBA32, false);
        tex.filterMode = FilterMode.Bilinear;
        tex.wrapMode = TextureWrapMode.Clamp;
        const float center = (s - 1) * 0.5f;       // 63.5f
        const float radius = s * 0.5f - 1f;         // 63f
        Vector2 centerPoint = new Vector2(center, center);
        var px = new Color32[s * s];
        for (int y = 0; y < s; y++)
        {
            for (int x = 0; x < s; x++)
            {
                float d = Vector2.Distance(new Vector2(x, y), centerPoint);
                byte a;
                // Opaque inside radius − 1 and clear beyond radius + 1, with a linear 2 px alpha
                // ramp between them; for example, a distance of 62 gives 255 and a distance of 63
                // gives about 128.
                if (d <= radius - 1f)
                {
                    a = 255;
                }
                else if (d >= radius + 1f)
                {
                    a = 0;
                }
                else
                {
                    // (radius + 1 − d) runs from 2 to 0 across the ramp, so multiplying by 127.5
                    // maps it to 255..0.
                    a = (byte)Mathf.Clamp(Mathf.RoundToInt((radius + 1f - d) * 127.5f), 0, 255);
                }
                px[y * s + x] = new Color32(255, 255, 255, a);
            }
        }
        tex.SetPixels32(px);
        tex.Apply(false, false);
        // Unlike the button sprites, this uses the default sprite mesh type.
        _circleSprite = Sprite.Create(tex, new Rect(0, 0, s, s), new Vector2(0.5f, 0.5f), 100f);
        return _circleSprite;
    }

    static Vector2 ReadMouseScreen()
    {
        if (Mouse.current != null)
        {
            // The Input System mouse is preferred; without one, the legacy Input.mousePosition is
            // used, with its z dropped in the conversion to Vector2.
            return Mouse.current.position.ReadValue();
        }
        return Input.mousePosition;
    }
}
