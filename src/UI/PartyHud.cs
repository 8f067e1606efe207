/*
 * Builds and runs the party interface as one MonoBehaviour: a movable PARTY launcher button, a
 * compact member overlay, a modal party window with hall, browser, invite and member pages, and an
 * invitation popup. Network code pushes data in through the static setters and ReceiveInvite.
 * These store it in static fields or on the instance held in live, and rebuild the window when the
 * matching page is showing. Update waits until the game's HUD, minimap, inventory and text-input
 * objects exist, then captures their button, input field, panel sprites and fonts as templates
 * that widgets are cloned or styled from. Window content is destroyed and rebuilt from scratch on
 * each page change or data update, and buttons only send requests through PartyRpc.Client rather
 * than changing party state locally. Element positions are stored in the plugin settings as
 * fractions of the screen size and re-applied after a resolution change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WeldeTor.Core;
using WeldeTor.Network;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Button = UnityEngine.UI.Button;
using Image = UnityEngine.UI.Image;
using InputField = UnityEngine.UI.InputField;

namespace WeldeTor.UI;

/// <summary>
/// Draggable native Valheim HUD: compact party overlay + centered authentic party window.
/// </summary>
internal sealed class PartyHud : MonoBehaviour
{
    /// <summary>
    /// Screen-pixel distance a Ctrl-held press must travel before CtrlDragGate starts moving the
    /// element; a shorter movement moves nothing, and because Control is still held it fires no
    /// click either.
    /// </summary>
    private const float DragThreshold = 5f;
    /// <summary>
    /// Pixels left between the top edge of the minimap and the bottom edge of the launcher in its
    /// default position.
    /// </summary>
    private const float MinimapGap = 1f;
    /// <summary>
    /// Minimum pixel gap ClampToScreen keeps between an element's edge and each screen edge.
    /// </summary>
    private const float ScreenMargin = 6f;

    /// <summary>
    /// Default compact-HUD center as fractions of the screen. X = 1 puts the center on the right
    /// edge, and ClampToScreen then pulls it inward. Example on 1920x1080: point (1920, 172.8); the
    /// 286-wide panel is clamped to x = 1920 - 143 - 6 = 1771.
    /// </summary>
    private const float DefaultHudNormalizedX = 1f;
    private const float DefaultHudNormalizedY = 0.16f;

    /// <summary>
    /// Static so the current party survives the component being recreated; null means the local
    /// player is in no party, which hides the overlay and shows the "form a party" hall.
    /// </summary>
    private static PartySnapshot? snapshot;
    /// <summary>
    /// Instance the static setters write into; set in Awake. While it is null, the setters keep
    /// only their static state.
    /// </summary>
    private static PartyHud? live;

    private GameObject? uiRoot;
    private RectTransform? uiRootRect;
    private GameObject? hud;
    private GameObject? window;
    private GameObject? invite;
    private GameObject? launcher;
    private GameObject? blocker;
    private TMP_InputField? nameInput;
    private TMP_InputField? browserSearchInput;
    private TMP_FontAsset? font;
    private Material? fontMaterial;
    private TMP_FontAsset? headingFont;
    private Material? headingFontMaterial;
    private Color bodyTextColor = Color.white;
    private Color headingTextColor = new Color(0.95f, 0.72f, 0.25f);
    /// <summary>
    /// Signature of everything the overlay last drew; RefreshHud rebuilds only when a newly built
    /// signature differs.
    /// </summary>
    private string lastHudContent = string.Empty;
    /// <summary>
    /// Party name typed so far. It is kept outside the input field because each BuildWindow
    /// destroys and recreates that field.
    /// </summary>
    private string draftPartyName = string.Empty;
    /// <summary>
    /// Browser filter text, kept across rebuilds for the same reason as draftPartyName.
    /// </summary>
    private string browserSearch = string.Empty;
    /// <summary>
    /// Game widgets captured by CaptureNativeTemplates; NativeButton and NativeInput clone the
    /// first two, and Panel/MakeImage copy sprite styling from the images.
    /// </summary>
    private Button? nativeButtonTemplate;
    private TMP_InputField? nativeInputTemplate;
    private Image? nativeWindowImage;
    private Image? nativeInnerImage;
    private bool initialized;
    private bool windowOpen;
    private bool launcherPlaced;
    private bool hudPlaced;
    /// <summary>
    /// Cursor and camera state saved when the window opens and restored when it closes.
    /// </summary>
    private bool previousCursorVisible;
    private CursorLockMode previousCursorLock;
    private GameCamera? suspendedGameCamera;
    private bool previousGameCameraEnabled;
    /// <summary>
    /// Pointer position and element screen center recorded at drag start; each drag step moves the
    /// element by the pointer's offset from its start.
    /// </summary>
    private Vector2 launcherDragPointerStart;
    private Vector2 launcherDragScreenStart;
    private Vector2 hudDragPointerStart;
    private Vector2 hudDragScreenStart;
    /// <summary>
    /// Screen size last seen, compared each frame by RecoverAfterResolutionChange.
    /// </summary>
    private int lastScreenWidth;
    private int lastScreenHeight;
    private List<BrowserPartyEntry> browserEntries = [];
    private List<OnlinePlayerEntry> onlinePlayers = [];
    private List<JoinRequestEntry> joinRequestEntries = [];
    /// <summary>
    /// Time.time after which Update sends the next automatic browser refresh request.
    /// </summary>
    private float nextBrowserRefresh;
    private PartyPage page = PartyPage.Hall;
    private PartyVisibility createJoinMode = PartyVisibility.Public;
    /// <summary>
    /// Zero-based page numbers for the browser and invite lists; both are clamped to the valid
    /// range on every build.
    /// </summary>
    private int browserPageIndex;
    private int invitePageIndex;
    /// <summary>
    /// Member whose actions page is shown; if that Id is no longer in the snapshot, the page falls
    /// back to the hall.
    /// </summary>
    private long selectedMemberId;

    private static readonly Color PartyPanelTint = new Color(0.42f, 0.35f, 0.30f, 0.98f);
    /// <summary>
    /// Details of the latest invitation. A non-empty PendingInviteId means an answer is
    /// outstanding, and Update shows the popup for it; a newer invite overwrites an older one.
    /// </summary>
    private static string pendingInvitePartyName = string.Empty;
    private static string pendingInviterName = string.Empty;
    internal static string PendingInviteId = string.Empty;

    /// <summary>
    /// Selects what BuildWindow draws under the shared header; opening the window resets it to
    /// Hall.
    /// </summary>
    private enum PartyPage
    {
        Hall,
        Browser,
        InvitePlayers,
        MemberActions
    }

    private static class PartyWindowState
    {
        /// <summary>
        /// Latest raw browser payload passed to SetBrowser, stored even while no live instance
        /// exists.
        /// </summary>
        internal static string BrowserPayload = string.Empty;
    }

    /// <summary>
    /// Splits left-button pointer input on one element: with Control held a press-and-move drags it
    /// through the begin/drag/end callbacks, and without Control a click runs the click callback.
    /// </summary>
    private sealed class CtrlDragGate : MonoBehaviour,
        IPointerDownHandler, IDragHandler, IPointerUpHandler, IPointerClickHandler
    {
        private float threshold;
        private Action? click;
        private Action<Vector2>? begin;
        private Action<Vector2>? drag;
        private Action? end;
        /// <summary>
        /// armed is true between a Ctrl+left press and its release; moved becomes true once the
        /// threshold is passed; suppressClick swallows the click event that follows a drag release.
        /// </summary>
        private bool armed;
        private bool moved;
        private bool suppressClick;
        private Vector2 pressPosition;

        /// <summary>
        /// Must be called right after AddComponent, before any pointer event arrives; clickAction
        /// may be null for elements that only drag.
        /// </summary>
        internal void Configure(
            float movementThreshold,
            Action? clickAction,
            Action<Vector2> beginAction,
            Action<Vector2> dragAction,
            Action endAction)
        {
            threshold = movementThreshold;
            click = clickAction;
            begin = beginAction;
            drag = dragAction;
            end = endAction;
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            // begin runs on the press itself, so the start positions are recorded even if the drag
            // never passes the threshold.
            if (eventData.button != PointerEventData.InputButton.Left || !ControlHeld()) return;
            armed = true;
            moved = false;
            suppressClick = false;
            pressPosition = eventData.position;
            begin?.Invoke(eventData.position);
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!armed || !ControlHeld()) return;
            // Example with threshold 5 and a press at (100,100): a drag event at (103,103) is 4.24
            // away and ignored; one at (104,104) is 5.66 away and starts moving. After that, every
            // event passes, even back inside the radius.
            if (!moved && Vector2.Distance(pressPosition, eventData.position) < threshold) return;
            moved = true;
            drag?.Invoke(eventData.position);
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            if (!armed || eventData.button != PointerEventData.InputButton.Left) return;
            if (moved)
            {
                // A last drag step at the release position places the element exactly where the
                // pointer let go, then end clamps and saves it.
                drag?.Invoke(eventData.position);
                end?.Invoke();
                // The event system raises OnPointerClick after OnPointerUp on the same object, so
                // this flag stops a drag release from also toggling the window.
                suppressClick = true;
            }
            armed = false;
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (suppressClick)
            {
                suppressClick = false;
                return;
            }
            // A click with Control held does nothing, so a Ctrl press that never moves neither
            // drags nor toggles.
            if (!ControlHeld()) click?.Invoke();
        }

        private static bool ControlHeld() =>
            Input.GetKey(KeyCode.LeftControl)
            || Input.GetKey(KeyCode.RightControl);
    }

    internal static PartySnapshot? CurrentSnapshot => snapshot;

    internal static void SetSnapshot(PartySnapshot? value)
    {
        // Compares party Ids: null to null is no change, while joining, leaving or switching party
        // counts as a change.
        bool partyChanged = snapshot?.Id != value?.Id;
        snapshot = value;
        if (value == null)
        {
            // Leaving a party drops join requests that belonged to it.
            ClearJoinRequests();
        }
        else
        {
            // Being in a party cancels any outstanding invitation and hides its popup.
            PendingInviteId = string.Empty;
            if (live?.invite != null)
                live.invite.SetActive(false);
        }

        if (live != null && live.windowOpen)
        {
            // Member and invite pages refer to the old party, so a party change sends the open
            // window back to the hall.
            if (partyChanged)
                live.page = PartyPage.Hall;
            live.BuildWindow();
        }
    }

    /// <summary>
    /// Decodes the browser list into the live instance; a decode failure is logged and leaves an
    /// empty list. The window is rebuilt only if the browser page is showing.
    /// </summary>
    internal static void SetBrowser(string value)
    {
        PartyWindowState.BrowserPayload = value;
        if (live == null) return;

        try { live.browserEntries = PartyDirectory.DecodeBrowser(value); }
        catch (Exception exception)
        {
            Plugin.Debug($"Browser snapshot decode failed: {exception.Message}");
            live.browserEntries.Clear();
        }

        Plugin.Info($"[Browser] Snapshot received: {live.browserEntries.Count} parties");

        if (live.windowOpen && live.page == PartyPage.Browser)
            live.BuildWindow();
    }

    /// <summary>
    /// Same pattern as SetBrowser, for the list shown on the invite page.
    /// </summary>
    internal static void SetOnlinePlayers(string value)
    {
        if (live == null) return;

        try { live.onlinePlayers = PartyDirectory.DecodeOnlinePlayers(value); }
        catch (Exception exception)
        {
            Plugin.Debug($"Online player snapshot decode failed: {exception.Message}");
            live.onlinePlayers.Clear();
        }

        Plugin.Info($"[Invite] Online player list received: {live.onlinePlayers.Count}");

        if (live.windowOpen && live.page == PartyPage.InvitePlayers)
            live.BuildWindow();
    }

    /// <summary>
    /// Same pattern as SetBrowser, for the pending requests shown in the leader's hall; it is not
    /// logged at info level.
    /// </summary>
    internal static void SetJoinRequests(string value)
    {
        if (live == null) return;

        try { live.joinRequestEntries = PartyDirectory.DecodeJoinRequests(value); }
        catch (Exception exception)
        {
            Plugin.Debug($"Join request snapshot decode failed: {exception.Message}");
            live.joinRequestEntries.Clear();
        }

        if (live.windowOpen && live.page == PartyPage.Hall)
            live.BuildWindow();
    }

    /// <summary>
    /// Center-screen game message; does nothing while MessageHud has no instance.
    /// </summary>
    internal static void ShowNotice(string message)
    {
        if (MessageHud.instance != null)
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, message);
    }

    /// <summary>
    /// Only records the invite; the next Update shows the popup once the invite panel exists and is
    /// hidden.
    /// </summary>
    internal static void ReceiveInvite(string partyId, string inviterName, string partyName)
    {
        PendingInviteId = partyId;
        pendingInviterName = inviterName;
        pendingInvitePartyName = partyName;
    }

    internal static void ReceiveJoinRequest(string playerName, string partyName)
    {
        ShowNotice($"[Join Request] {playerName} wants to join {partyName}.");
    }

    private static void ClearJoinRequests()
    {
        if (live != null)
            live.joinRequestEntries.Clear();
    }

    /// <summary>
    /// The most recently awakened instance becomes the target of all static setters.
    /// </summary>
    private void Awake()
    {
        live = this;
    }

    /// <summary>
    /// Per-frame order: drop references if the UI was destroyed, retry setup until it succeeds,
    /// then place elements, handle resize, keep modal input, refresh data, hotkey, overlay
    /// visibility and the invite popup.
    /// </summary>
    private void Update()
    {
        // uiRoot is parented under Hud, so losing Hud destroys it too; Unity's null check then
        // sees it as null, and clearing the flags lets TryInitialize build a fresh UI.
        if (initialized && (uiRoot == null || Hud.instance == null))
            ResetUiReferences();

        if (!initialized)
        {
            TryInitialize();
            return;
        }

        EnsureInitialPlacement();
        RecoverAfterResolutionChange();
        MaintainModalInput();

        // Re-requests the browser list every 6 seconds while that page is open. It is skipped
        // while the search box has focus, because the reply triggers a rebuild that would destroy
        // the field mid-typing.
        if (windowOpen && page == PartyPage.Browser && Time.time >= nextBrowserRefresh
            && (browserSearchInput == null || !browserSearchInput.isFocused))
        {
            nextBrowserRefresh = Time.time + 6f;
            PartyRpc.Client(PartyRpc.RequestBrowser);
        }

        // The hotkey is ignored while any text entry has focus, so typing the key in chat or a
        // field does not toggle the window.
        if (Input.GetKeyDown(Plugin.Settings.ParsedPartyHotkey)
            && !InputBlocked())
            SetWindow(!windowOpen);

        // Overlay shows only when enabled in settings, in a party, and with the window closed.
        if (hud != null)
            hud.SetActive(Plugin.Settings.HudEnabled.Value
                && snapshot != null && !windowOpen);

        // Called every frame; RefreshHud's signature check makes unchanged frames cheap.
        if (snapshot != null)
            RefreshHud();
        // activeSelf stops the popup from being rebuilt every frame while it is already showing.
        if (!string.IsNullOrEmpty(PendingInviteId)
            && invite != null && !invite.activeSelf)
            ShowInvite();
    }

    /// <summary>
    /// Returns early on every frame until all needed game objects exist and the small minimap is
    /// visible on screen; only then is the UI built, and only once.
    /// </summary>
    private void TryInitialize()
    {
        if (Hud.instance == null
            || Minimap.instance == null
            || Minimap.instance.m_mapImageSmall == null
            || InventoryGui.instance == null
            || TextInput.instance == null
            || EventSystem.current == null
            || !TryGetMinimapBounds(out Rect _))
            return;

        // If no font or no button, input or window template could be found, nothing is created and
        // the whole check repeats next frame.
        CaptureNativeTemplates();

        if (font == null
            || nativeButtonTemplate == null
            || nativeInputTemplate == null
            || nativeWindowImage == null)
            return;

        // Own overlay canvas under Hud so it is destroyed with the game HUD; overrideSorting with
        // order 10000 draws it above canvases with lower sorting order.
        uiRoot = new GameObject("WeldeTor Native UI", typeof(RectTransform), typeof(Canvas),
            typeof(CanvasScaler), typeof(GraphicRaycaster));
        uiRoot.transform.SetParent(Hud.instance.transform, false);
        uiRootRect = uiRoot.GetComponent<RectTransform>();
        Canvas canvas = uiRoot.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.overrideSorting = true;
        canvas.sortingOrder = 10000;
        CanvasScaler scaler = uiRoot.GetComponent<CanvasScaler>();
        // ConstantPixelSize with factor 1 makes one UI unit equal one screen pixel, so every size
        // and offset in this class is in pixels.
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
        scaler.scaleFactor = 1f;

        // Full-screen, almost transparent image. Raycasts still hit it at alpha 0.01, so while the
        // window is open it absorbs clicks meant for what lies behind. MakeImage turns
        // raycastTarget off, hence the explicit re-enable.
        blocker = MakeImage(uiRoot.transform, "PartyModalBlocker", Vector2.zero,
            Vector2.zero, new Color(0f, 0f, 0f, 0.01f), false).gameObject;
        RectTransform overlay = Rect(blocker);
        overlay.anchorMin = Vector2.zero;
        overlay.anchorMax = Vector2.one;
        overlay.offsetMin = Vector2.zero;
        overlay.offsetMax = Vector2.zero;
        blocker.GetComponent<Image>().raycastTarget = true;
        blocker.SetActive(false);

        launcher = NativeButton(uiRoot.transform, "PARTY", Vector2.zero,
            new Vector2(87, 27)).gameObject;
        launcher.name = "WeldeTor PARTY Button";
        // Plain click toggles the window; Ctrl+drag moves the launcher.
        launcher.AddComponent<CtrlDragGate>().Configure(
            DragThreshold,
            ToggleFromLauncher,
            BeginLauncherDrag,
            DragLauncher,
            EndLauncherDrag);

        hud = Panel("WeldeTor Compact HUD", uiRoot.transform, new Vector2(286, 82), false);
        // Null click callback: the overlay can only be dragged, never clicked.
        hud.AddComponent<CtrlDragGate>().Configure(
            DragThreshold,
            null,
            BeginHudDrag,
            DragHud,
            EndHudDrag);

        // Window and invite are center-anchored panels using the game's window sprite.
        window = Panel("WeldeTor Hall", uiRoot.transform, new Vector2(820, 540), false);
        window.SetActive(false);
        invite = Panel("WeldeTor Invitation", uiRoot.transform, new Vector2(430, 190), false);
        invite.SetActive(false);

        // The screen size is recorded so the first Update does not treat setup as a resolution
        // change.
        initialized = true;
        lastScreenWidth = Screen.width;
        lastScreenHeight = Screen.height;
        EnsureInitialPlacement();
        // The null-forgiving operators are backed by the template checks above.
        Plugin.Info("[UI] Native templates resolved: "
            + $"window={HierarchyPath(nativeWindowImage!.transform)}; "
            + $"button={HierarchyPath(nativeButtonTemplate!.transform)}; "
            + $"input={HierarchyPath(nativeInputTemplate!.transform)}; "
            + "minimap=Minimap.m_mapImageSmall.");
    }

    private void CaptureNativeTemplates()
    {
        // First available inventory button is the clone source for every button here.
        nativeButtonTemplate = InventoryGui.instance.m_takeAllButton
            ?? InventoryGui.instance.m_craftButton
            ?? InventoryGui.instance.m_dropButton;
        nativeInputTemplate = TextInput.instance.m_inputField;
        Transform? root = InventoryGui.instance.m_inventoryRoot;
        nativeWindowImage = LargestImage(root == null ? null : root.gameObject);
        nativeInnerImage = LargestImage(TextInput.instance.m_panel) ?? nativeWindowImage;

        // Heading text source is the crafting station name, else the template button's label. Body
        // text is the recipe description, then the weight label, then the first inventory text not
        // inside a button.
        TMP_Text? heading = InventoryGui.instance.m_craftingStationName
            ?? (nativeButtonTemplate == null
            ? null
            : nativeButtonTemplate.GetComponentInChildren<TMP_Text>(true));
        TMP_Text? body = InventoryGui.instance.m_recipeDecription
            ?? InventoryGui.instance.m_weight
            ?? (root == null
            ? null
            : root.GetComponentsInChildren<TMP_Text>(true)
            .FirstOrDefault(candidate => candidate.GetComponentInParent<Button>() == null));

        headingFont = heading?.font;
        headingFontMaterial = heading?.fontSharedMaterial;
        // Captured colors fall back to gold headings and white body text when no source text
        // exists.
        headingTextColor = heading != null ? heading.color : new Color(0.95f, 0.72f, 0.25f);
        // Body font falls back to the heading font, so a font exists whenever either source was
        // found.
        font = body?.font ?? headingFont;
        fontMaterial = body?.fontSharedMaterial ?? headingFontMaterial;
        bodyTextColor = body != null ? body.color : Color.white;
    }

    /// <summary>
    /// Picks the image with the largest area among those that have a sprite and are not part of a
    /// button, inactive children included; null when root is null or nothing qualifies.
    /// </summary>
    private static Image? LargestImage(GameObject? root)
    {
        if (root == null) return null;
        return root.GetComponentsInChildren<Image>(true)
            .Where(image => image.sprite != null
                && image.GetComponentInParent<Button>() == null)
            .OrderByDescending(image =>
                Mathf.Abs(image.rectTransform.rect.width * image.rectTransform.rect.height))
            .FirstOrDefault();
    }

    /// <summary>
    /// Called every frame but positions only elements not yet placed; it needs the minimap bounds
    /// even when a saved position is used, so nothing is placed while the minimap is hidden.
    /// </summary>
    private void EnsureInitialPlacement()
    {
        if (launcher == null || hud == null
            || !TryGetMinimapBounds(out Rect minimap))
            return;

        if (!launcherPlaced)
        {
            RectTransform launcherRect = Rect(launcher);
            // Default launcher sits left-aligned with the minimap, just above it. Example: minimap
            // xMin 1700, yMax 1060, button 87x27 gives center (1743.5, 1074.5); on a 1080-high
            // screen ClampToScreen lowers y to 1080 - 13.5 - 6 = 1060.5.
            Vector2 point = Plugin.Settings.PartyButtonPositionSaved.Value
                ? SavedScreenPoint(Plugin.Settings.PartyButtonNormalizedX.Value,
                    Plugin.Settings.PartyButtonNormalizedY.Value)
                : new Vector2(minimap.xMin + launcherRect.rect.width * 0.5f,
                    minimap.yMax + MinimapGap + launcherRect.rect.height * 0.5f);
            SetScreenCenter(launcherRect, point);
            ClampToScreen(launcherRect);
            launcherPlaced = true;
        }
        if (!hudPlaced)
        {
            RectTransform hudRect = Rect(hud);
            Vector2 hudPoint = Plugin.Settings.HudPositionSaved.Value
                ? SavedScreenPoint(Plugin.Settings.HudNormalizedX.Value,
                    Plugin.Settings.HudNormalizedY.Value)
                : SavedScreenPoint(DefaultHudNormalizedX, DefaultHudNormalizedY);
            SetScreenCenter(hudRect, hudPoint);
            ClampToScreen(hudRect);
            hudPlaced = true;
        }
    }

    /// <summary>
    /// Converts stored fractions to screen pixels after clamping them to 0..1. Example: (0.5, 0.25)
    /// on 1920x1080 gives (960, 270).
    /// </summary>
    private static Vector2 SavedScreenPoint(float normalizedX, float normalizedY)
        => new Vector2(Mathf.Clamp01(normalizedX) * Screen.width,
            Mathf.Clamp01(normalizedY) * Screen.height);

    /// <summary>
    /// Screen-space rectangle of the small minimap. It fails when the map is missing, inactive, or
    /// projects to an empty or flipped rectangle.
    /// </summary>
    private static bool TryGetMinimapBounds(out Rect bounds)
    {
        bounds = default(Rect);
        RectTransform? map = Minimap.instance?.m_mapImageSmall?.rectTransform;
        if (map == null || !map.gameObject.activeInHierarchy)
            return false;

        Vector3[] corners = new Vector3[4];
        // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so indexes 0 and 2
        // are the lower and upper corners.
        map.GetWorldCorners(corners);
        Canvas? canvas = map.GetComponentInParent<Canvas>();
        // Overlay canvases need a null camera for WorldToScreenPoint; other modes use the canvas
        // camera.
        Camera? camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
            ? canvas.worldCamera : null;

        Vector2 lower = RectTransformUtility.WorldToScreenPoint(camera, corners[0]);
        Vector2 upper = RectTransformUtility.WorldToScreenPoint(camera, corners[2]);
        if (upper.x <= lower.x || upper.y <= lower.y)
            return false;

        bounds = UnityEngine.Rect.MinMaxRect(lower.x, lower.y, upper.x, upper.y);
        return true;
    }

    /// <summary>
    /// Centers the pivot and anchors on the parent's middle, then converts the screen point into
    /// uiRoot's local space. The null camera fits this overlay canvas. If the conversion fails, the
    /// element keeps its position.
    /// </summary>
    private void SetScreenCenter(RectTransform target, Vector2 screenPoint)
    {
        if (uiRootRect == null) return;
        target.anchorMin = new Vector2(0.5f, 0.5f);
        target.anchorMax = new Vector2(0.5f, 0.5f);
        target.pivot = new Vector2(0.5f, 0.5f);

        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
            uiRootRect, screenPoint, null, out Vector2 localPoint))
            target.anchoredPosition = localPoint;
    }

    /// <summary>
    /// Screen position of the element's pivot, which is its center for every element this class
    /// moves.
    /// </summary>
    private static Vector2 GetScreenCenter(RectTransform target)
    {
        return RectTransformUtility.WorldToScreenPoint(null, target.position);
    }

    /// <summary>
    /// Keeps the whole element inside the screen with ScreenMargin to spare. Mathf.Max stops the
    /// upper bound falling below the lower one, so an element larger than the screen pins to the
    /// left or bottom margin. Example: 286 wide on 1920 keeps x within 149..1771.
    /// </summary>
    private void ClampToScreen(RectTransform target)
    {
        Vector2 center = GetScreenCenter(target);
        float halfWidth = target.rect.width * 0.5f;
        float halfHeight = target.rect.height * 0.5f;
        center.x = Mathf.Clamp(center.x, halfWidth + ScreenMargin,
            Mathf.Max(halfWidth + ScreenMargin, Screen.width - halfWidth - ScreenMargin));
        center.y = Mathf.Clamp(center.y, halfHeight + ScreenMargin,
            Mathf.Max(halfHeight + ScreenMargin, Screen.height - halfHeight - ScreenMargin));
        SetScreenCenter(target, center);
    }

    private void RecoverAfterResolutionChange()
    {
        // Pixel offsets are wrong after a resize, so both elements are re-placed from their saved
        // fractions or the minimap default, then clamped again.
        if (lastScreenWidth == Screen.width
            && lastScreenHeight == Screen.height) return;

        lastScreenWidth = Screen.width;
        lastScreenHeight = Screen.height;
        launcherPlaced = false;
        hudPlaced = false;
        EnsureInitialPlacement();
        if (launcher != null) ClampToScreen(Rect(launcher));
        if (hud != null) ClampToScreen(Rect(hud));
    }

    private void ToggleFromLauncher()
    {
        // Same guard as the hotkey, so the launcher cannot open the window while a text entry has
        // focus.
        if (!InputBlocked())
            SetWindow(!windowOpen);
    }

    private void BeginLauncherDrag(Vector2 pointer)
    {
        if (launcher == null) return;
        launcherDragPointerStart = pointer;
        launcherDragScreenStart = GetScreenCenter(Rect(launcher));
    }

    private void DragLauncher(Vector2 pointer)
    {
        if (launcher == null) return;
        SetScreenCenter(Rect(launcher),
            launcherDragScreenStart + (pointer - launcherDragPointerStart));
        ClampToScreen(Rect(launcher));
    }

    private void EndLauncherDrag()
    {
        if (launcher == null) return;
        ClampToScreen(Rect(launcher));
        // Stores the dropped position and marks it saved, so future placements use it instead of
        // the minimap default.
        SavePosition(Rect(launcher), Plugin.Settings.PartyButtonNormalizedX,
            Plugin.Settings.PartyButtonNormalizedY);
        Plugin.Settings.PartyButtonPositionSaved.Value = true;
        Plugin.Settings.PartyButtonAttachedToMinimap.Value = false;
    }

    private void BeginHudDrag(Vector2 pointer)
    {
        // The overlay is hidden while the window is open, and its drag callbacks do nothing in
        // that state.
        if (hud == null || windowOpen)
            return;
        hudDragPointerStart = pointer;
        hudDragScreenStart = GetScreenCenter(Rect(hud));
    }

    private void DragHud(Vector2 pointer)
    {
        if (hud == null || windowOpen)
            return;
        SetScreenCenter(Rect(hud), hudDragScreenStart + (pointer - hudDragPointerStart));
        ClampToScreen(Rect(hud));
    }

    private void EndHudDrag()
    {
        if (hud == null || windowOpen)
            return;
        ClampToScreen(Rect(hud));
        SavePosition(Rect(hud), Plugin.Settings.HudNormalizedX, Plugin.Settings.HudNormalizedY);
        Plugin.Settings.HudPositionSaved.Value = true;
    }

    private static void SavePosition(RectTransform target, BepInEx.Configuration.ConfigEntry<float> x,
        BepInEx.Configuration.ConfigEntry<float> y)
    {
        Vector2 center = GetScreenCenter(target);
        // Center as screen fractions; a zero screen dimension stores 0.5 instead of dividing by
        // zero.
        x.Value = Screen.width > 0 ? center.x / Screen.width : 0.5f;
        y.Value = Screen.height > 0 ? center.y / Screen.height : 0.5f;
    }

    /// <summary>
    /// True while any typing context has focus: chat, the game's text input dialog, the console,
    /// minimap text entry, or a selected object that is, or sits inside, an input field.
    /// </summary>
    private static bool InputBlocked()
    {
        if (Chat.instance != null
            && (Chat.instance.HasFocus()
            || Chat.instance.IsChatDialogWindowVisible()))
            return true;

        if (TextInput.instance != null && TextInput.IsVisible())
            return true;

        if (Console.instance != null && Console.IsVisible())
            return true;

        if (Minimap.instance != null && Minimap.InTextInput())
            return true;

        GameObject? focused = EventSystem.current?.currentSelectedGameObject;
        if (focused == null)
            return false;

        TMP_InputField? tmpInput = focused.GetComponentInParent<TMP_InputField>();
        if (tmpInput != null
            && (tmpInput.isFocused
            || tmpInput.gameObject == focused
            || focused.transform.IsChildOf(tmpInput.transform)))
            return true;

        InputField? plainInput = focused.GetComponentInParent<InputField>();
        return plainInput != null
            && (plainInput.isFocused
            || plainInput.gameObject == focused
            || focused.transform.IsChildOf(plainInput.transform));
    }

    private void RefreshHud()
    {
        if (hud == null || snapshot == null) return;

        // Signature of every displayed value and the three display toggles; any change in name,
        // leader, settings or a member's fields forces a full redraw.
        string content = snapshot.Name + "|" + snapshot.Leader + "|" + Plugin.Settings.ShowHp.Value + ":"
            + Plugin.Settings.ShowDistance.Value + ":" + Plugin.Settings.ShowClanTag.Value + "|" + string.Join("|",
            snapshot.Members.Select(member => member.Id + ":" + member.Name + ":"
            + member.Hp + ":" + member.MaxHp + ":" + member.Distance + ":"
            + member.Online + ":" + member.ClanTag));
        if (content == lastHudContent) return;
        lastHudContent = content;

        Clear(hud);

        // 44 px of header plus 42 per member, clamped to 82..420. Example: 1 member gives 86, 3
        // give 170, 9 would give 422 and are capped at 420.
        float height = Mathf.Clamp(44f + snapshot.Members.Count * 42f, 82f, 420f);
        Rect(hud).sizeDelta = new Vector2(286, height);
        Text(hud.transform, "PARTY  " + snapshot.Name + "  [" + snapshot.Members.Count + "]",
            new Vector2(12f, -9f), new Vector2(262f, 24f), 15f, true,
            TextAlignmentOptions.TopLeft);

        // Rows start 39 px below the top and step 42: name on top, HP bar 22 below it, distance on
        // the right.
        float rowY = -39f;
        foreach (var member in snapshot.Members)
        {
            string prefix = member.Id == snapshot.Leader ? "◆ " : string.Empty;
            string title = prefix + member.Name;
            if (Plugin.Settings.ShowClanTag.Value && !string.IsNullOrEmpty(member.ClanTag))
                title += " [" + member.ClanTag + "]";

            Text(hud.transform, title, new Vector2(12f, rowY), new Vector2(174f, 20f), 13f,
                false, TextAlignmentOptions.TopLeft);

            if (Plugin.Settings.ShowHp.Value)
            {
                // Fill width scales with Hp/MaxHp. Example: 30 of 120 gives 42 px; MaxHp 0 gives
                // 0, and the clamp keeps overhealed members within the 168 px back.
                float barWidth = 168f * Mathf.Clamp01(member.MaxHp > 0f ? member.Hp / member.MaxHp : 0f);
                // The back is created first because later siblings draw on top, so the fill
                // appears over it.
                MakeImage(hud.transform, "HP Back", new Vector2(168f, 7f),
                    new Vector2(12f, rowY - 22f), new Color(0.05f, 0.035f, 0.02f, 0.95f), false);
                MakeImage(hud.transform, "HP", new Vector2(barWidth, 7f),
                    new Vector2(12f, rowY - 22f), new Color(0.55f, 0.12f, 0.10f, 1f), false);
            }

            if (Plugin.Settings.ShowDistance.Value)
                Text(hud.transform, member.Online ? Mathf.RoundToInt(member.Distance) + " m" : "OFFLINE",
                    new Vector2(194f, rowY), new Vector2(78f, 22f), 11f, false,
                    TextAlignmentOptions.TopRight);

            rowY -= 42f;
        }
        // A taller panel can extend past the screen edge, so it is clamped after resizing.
        ClampToScreen(Rect(hud));
    }

    /// <summary>
    /// Clears the saved flag and re-attaches to the minimap, then places the launcher at the
    /// minimap default on the spot.
    /// </summary>
    private void ResetPartyButtonPosition()
    {
        Plugin.Settings.PartyButtonPositionSaved.Value = false;
        Plugin.Settings.PartyButtonAttachedToMinimap.Value = true;
        launcherPlaced = false;
        EnsureInitialPlacement();
    }

    private void ResetCompactHudPosition()
    {
        Plugin.Settings.HudPositionSaved.Value = false;
        hudPlaced = false;
        EnsureInitialPlacement();
    }

    private void ResetPartyUiPositions()
    {
        ResetPartyButtonPosition();
        ResetCompactHudPosition();
        ShowNotice("Party controls reset around the minimap.");
    }

    /// <summary>
    /// Re-applied every frame while the window is open, so the cursor stays unlocked and visible
    /// and the suspended camera stays disabled the whole time.
    /// </summary>
    private void MaintainModalInput()
    {
        if (!windowOpen) return;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        if (suspendedGameCamera != null)
            suspendedGameCamera.enabled = false;
    }

    /// <summary>
    /// Does nothing if the state is unchanged. Opening saves cursor and camera state, suspends the
    /// camera and starts on the hall. Closing restores them and clears the UI selection, so a
    /// previously focused field no longer makes InputBlocked report typing.
    /// </summary>
    private void SetWindow(bool value)
    {
        if (window == null || value == windowOpen) return;
        windowOpen = value;
        window.SetActive(value);
        if (blocker != null)
            blocker.SetActive(value);

        if (value)
        {
            page = PartyPage.Hall;
            // The blocker goes to the top first and the window after it, so the window draws above
            // the blocker and both cover the launcher and overlay; the reverse order would hide
            // the window behind the blocker.
            blocker?.transform.SetAsLastSibling();
            window.transform.SetAsLastSibling();
            previousCursorVisible = Cursor.visible;
            previousCursorLock = Cursor.lockState;
            suspendedGameCamera = GameCamera.instance;
            if (suspendedGameCamera != null)
            {
                previousGameCameraEnabled = suspendedGameCamera.enabled;
                suspendedGameCamera.enabled = false;
            }
            MaintainModalInput();
            BuildWindow();
        }
        else
        {
            if (suspendedGameCamera != null)
                suspendedGameCamera.enabled = previousGameCameraEnabled;
            suspendedGameCamera = null;
            Cursor.lockState = previousCursorLock;
            Cursor.visible = previousCursorVisible;
            EventSystem.current?.SetSelectedGameObject(null);
        }
    }

    /// <summary>
    /// Restores cursor and camera if the component is disabled with the window open.
    /// </summary>
    private void OnDisable()
    {
        if (windowOpen)
            SetWindow(false);
    }

    private void ResetUiReferences()
    {
        // The UI objects are already destroyed here, so only the camera is restored before every
        // reference and placement flag is cleared for TryInitialize.
        if (windowOpen && suspendedGameCamera != null)
            suspendedGameCamera.enabled = previousGameCameraEnabled;
        initialized = false;
        windowOpen = false;
        uiRoot = null;
        uiRootRect = null;
        hud = null;
        window = null;
        invite = null;
        launcher = null;
        blocker = null;
        nameInput = null;
        lastHudContent = string.Empty;
        launcherPlaced = false;
        hudPlaced = false;
    }

    /// <summary>
    /// Destroys all window children, redraws the shared header, then draws the current page; the
    /// input references are cleared because their fields are among the destroyed children.
    /// </summary>
    private void BuildWindow()
    {
        if (window == null) return;
        Clear(window);
        nameInput = null;
        browserSearchInput = null;

        Image panel = MakeImage(window.transform, "Party Hall Header Panel",
            new Vector2(780, 54), new Vector2(20, -16), Color.white, true);
        panel.color = PartyPanelTint;
        Text(window.transform, "PARTY HALL", new Vector2(38, -27), new Vector2(300, 32),
            25, true, TextAlignmentOptions.TopLeft);
        Text(window.transform, "Fear not — the Black Viking spirit stands by your party’s side.",
            new Vector2(40, -55), new Vector2(510, 20), 11f, false,
            TextAlignmentOptions.TopLeft);
        NativeButton(window.transform, "RESET BUTTON", new Vector2(570, -27),
            new Vector2(116, 30)).onClick.AddListener(ResetPartyUiPositions);

        NativeButton(window.transform, "CLOSE", new Vector2(698, -27), new Vector2(94, 30))
            .onClick.AddListener(() => SetWindow(false));

        MakeImage(window.transform, "Separator", new Vector2(780, 2), new Vector2(20, -82),
            new Color(0.75f, 0.50f, 0.16f, 0.85f), false);

        if (page == PartyPage.Browser)
        {
            BuildBrowserWindow();
            return;
        }

        if (page == PartyPage.InvitePlayers)
        {
            BuildInvitePlayersWindow();
            return;
        }

        if (page == PartyPage.MemberActions)
        {
            BuildMemberActionsWindow();
            return;
        }

        // Hall layout: a 474-wide main panel on the left and a 254-wide guide panel on the right,
        // both 105 px below the window top.
        GameObject left = Panel("Party Hall Main Panel", window.transform,
            new Vector2(474, 400), true);
        left.GetComponent<RectTransform>().anchoredPosition = new Vector2(28, -105);

        GameObject right = Panel("Party Hall Guide Panel", window.transform,
            new Vector2(254, 400), true);
        right.GetComponent<RectTransform>().anchoredPosition = new Vector2(538, -105);

        if (snapshot == null)
            BuildNoPartyWindow(left.transform, right.transform);
        else
            BuildActivePartyWindow(left.transform, right.transform);
    }

    private void BuildNoPartyWindow(Transform left, Transform right)
    {
        Text(left, "FORM A PARTY", new Vector2(24, -24), new Vector2(426, 30),
            21, true, TextAlignmentOptions.TopLeft);
        Text(left, "Find an existing company or form your own.",
            new Vector2(24, -61), new Vector2(426, 28), 14,
            false, TextAlignmentOptions.TopLeft);
        Text(left, "PARTY NAME", new Vector2(24, -101), new Vector2(426, 22),
            13, true, TextAlignmentOptions.TopLeft);

        // Restores the draft text, and every keystroke copies the value back out, so the name
        // survives rebuilds.
        nameInput = NativeInput(left, new Vector2(24, -128), new Vector2(426, 38));
        nameInput.text = draftPartyName;
        nameInput.onValueChanged.AddListener(value => draftPartyName = value);
        Text(left, "JOIN MODE", new Vector2(24, -180), new Vector2(426, 22),
            13, true, TextAlignmentOptions.TopLeft);
        JoinModeButtons(left, createJoinMode, -207, mode =>
        {
            // The typed name is saved before the rebuild destroys the input field.
            draftPartyName = nameInput?.text ?? draftPartyName;
            createJoinMode = mode;
            BuildWindow();
        });
        NativeButton(left, "CREATE PARTY", new Vector2(24, -255), new Vector2(426, 40))
            .onClick.AddListener(() =>
            {
                // The trimmed name must be non-empty; the join mode is sent as its integer value,
                // and a false return from Client is reported as the network not being ready.
                string name = nameInput == null ? string.Empty : nameInput.text.Trim();
                if (string.IsNullOrEmpty(name))
                {
                    ShowNotice("Enter a party name first.");
                    return;
                }
                if (!PartyRpc.Client(PartyRpc.Create, name, (int) createJoinMode))
                    ShowNotice("Party network is not ready yet.");
            });
        NativeButton(left, "BROWSE PARTIES",
            new Vector2(24, -307), new Vector2(426, 38))
            .onClick.AddListener(OpenBrowser);
        Text(left, "Ctrl + drag the PARTY button or compact HUD to move it.",
            new Vector2(24, -357), new Vector2(426, 28), 12,
            false, TextAlignmentOptions.TopLeft);

        Text(right, "JOIN MODES", new Vector2(22, -24), new Vector2(210, 28),
            18, true, TextAlignmentOptions.TopLeft);
        Text(right, "PUBLIC\nJoin immediately from Browse.\n\nREQUEST TO JOIN\nLeader accepts or declines.\n\nINVITE ONLY\nOnly a direct invitation can add you.",
            new Vector2(22, -66), new Vector2(210, 270), 13,
            false, TextAlignmentOptions.TopLeft);
        Text(right, "Hotkey: " + Plugin.Settings.PartyWindowHotkey.Value,
            new Vector2(22, -350), new Vector2(210, 24), 12, true, TextAlignmentOptions.TopLeft);
    }

    private void BuildActivePartyWindow(Transform left, Transform right)
    {
        if (snapshot == null)
            return;

        // With no local player the Id is 0, which is never treated as the leader.
        long localId = Player.m_localPlayer?.GetPlayerID() ?? 0L;
        bool isLeader = localId != 0L && snapshot.Leader == localId;

        Text(left, snapshot.Name.ToUpperInvariant(), new Vector2(24, -24), new Vector2(426, 30),
            22, true, TextAlignmentOptions.TopLeft);
        Text(left, "Leader ID: " + snapshot.Leader + "   •   Members: " + snapshot.Members.Count,
            new Vector2(24, -61), new Vector2(426, 25), 14,
            false, TextAlignmentOptions.TopLeft);
        Text(left, "JOIN MODE: " + PartyManager.JoinModeLabel(snapshot.Visibility),
            new Vector2(24, -88), new Vector2(426, 22), 13, true, TextAlignmentOptions.TopLeft);
        MakeImage(left, "Separator", new Vector2(426, 2), new Vector2(24, -116),
            new Color(0.75f, 0.50f, 0.16f, 0.75f), false);

        Text(left, "COMPANIONS — CLICK FOR ACTIONS", new Vector2(24, -130), new Vector2(426, 22),
            13, true, TextAlignmentOptions.TopLeft);

        float rowY = -159f;
        // Only the first four members get rows, at y -159, -201, -243 and -285, which keeps them
        // above the leave button at -346.
        foreach (PartySnapshot.MemberState candidate in snapshot.Members.Take(4))
        {
            string row = (candidate.Id == snapshot.Leader ? "LEADER  " : "MEMBER  ")
                + candidate.Name;
            if (!string.IsNullOrEmpty(candidate.ClanTag))
                row += " [" + candidate.ClanTag + "]";
            if (!candidate.Online)
                row += "  • OFFLINE";

            Button memberButton = NativeButton(left, row, new Vector2(24, rowY),
                new Vector2(426, 36));
            // Copied into a per-iteration local so each button's closure opens its own member.
            long memberId = candidate.Id;
            memberButton.onClick.AddListener(() =>
            {
                selectedMemberId = memberId;
                page = PartyPage.MemberActions;
                BuildWindow();
            });
            rowY -= 42f;
        }

        // Non-leaders get a full-width leave button; a leader's is half width to share the row
        // with DISBAND.
        NativeButton(left, "LEAVE PARTY", new Vector2(24, -346),
            new Vector2(isLeader ? 204 : 426, 38))
            .onClick.AddListener(() => PartyRpc.Client(PartyRpc.Leave));
        if (isLeader)
            NativeButton(left, "DISBAND", new Vector2(246, -346), new Vector2(204, 38))
                .onClick.AddListener(() => PartyRpc.Client(PartyRpc.Disband));

        Text(right, "PARTY CONTROLS", new Vector2(18, -20), new Vector2(218, 26), 17,
            true, TextAlignmentOptions.TopLeft);

        if (isLeader || snapshot.MembersCanInvite)
            NativeButton(right, "INVITE PLAYER", new Vector2(18, -53), new Vector2(218, 34))
                .onClick.AddListener(OpenInvitePlayers);

        Text(right, "JOIN MODE", new Vector2(18, -103), new Vector2(218, 22), 13,
            true, TextAlignmentOptions.TopLeft);
        // Leader buttons only send the request; the highlighted mode changes only when SetSnapshot
        // rebuilds the window with a new Visibility.
        if (isLeader)
            JoinModeButtons(right, snapshot.Visibility, -130, mode =>
                PartyRpc.Client(PartyRpc.SetJoinMode, (int) mode));
        else
            Text(right, PartyManager.JoinModeLabel(snapshot.Visibility),
                new Vector2(18, -132), new Vector2(218, 24), 13, false,
                TextAlignmentOptions.TopLeft);

        Text(right, "JOIN REQUESTS", new Vector2(18, -181), new Vector2(218, 22), 13,
            true, TextAlignmentOptions.TopLeft);
        if (!isLeader)
        {
            Text(right, "Leader approval only.", new Vector2(18, -210), new Vector2(218, 24),
                12, false, TextAlignmentOptions.TopLeft);
            return;
        }

        if (joinRequestEntries.Count == 0)
        {
            Text(right, "No pending requests.", new Vector2(18, -210), new Vector2(218, 24),
                12, false, TextAlignmentOptions.TopLeft);
            return;
        }

        float requestY = -209f;
        // At most two requests are shown, 36 px apart starting at -209; each row has its own
        // captured requester Id.
        foreach (JoinRequestEntry request in joinRequestEntries.Take(2))
        {
            Text(right, request.PlayerName, new Vector2(18, requestY), new Vector2(108, 25),
                12, false, TextAlignmentOptions.TopLeft);
            long requester = request.PlayerId;
            NativeButton(right, "ACCEPT", new Vector2(126, requestY), new Vector2(54, 28))
                .onClick.AddListener(() =>
                    PartyRpc.Client(PartyRpc.JoinRequestResponse, requester, true));
            NativeButton(right, "X", new Vector2(184, requestY), new Vector2(40, 28))
                .onClick.AddListener(() =>
                    PartyRpc.Client(PartyRpc.JoinRequestResponse, requester, false));
            requestY -= 36f;
        }
    }

    /// <summary>
    /// Clears the stale list and page, pushes the automatic refresh 6 seconds out because an
    /// explicit request is sent right after, and reports a false return as the network not being
    /// ready.
    /// </summary>
    private void OpenBrowser()
    {
        page = PartyPage.Browser;
        browserEntries.Clear();
        browserPageIndex = 0;
        nextBrowserRefresh = Time.time + 6f;
        BuildWindow();
        if (!PartyRpc.Client(PartyRpc.RequestBrowser))
            ShowNotice("Party network is not ready yet.");
    }

    private void BuildBrowserWindow()
    {
        if (window == null) return;
        GameObject browser = Panel("Party Browser Panel", window.transform,
            new Vector2(764, 400), true);
        browser.GetComponent<RectTransform>().anchoredPosition = new Vector2(28, -105);

        Text(browser.transform, "BROWSE PARTIES", new Vector2(20, -20),
            new Vector2(300, 28), 20, true, TextAlignmentOptions.TopLeft);

        NativeButton(browser.transform, "BACK", new Vector2(620, -18), new Vector2(120, 32))
            .onClick.AddListener(() =>
            {
                page = PartyPage.Hall;
                BuildWindow();
            });

        browserSearchInput = NativeInput(browser.transform, new Vector2(20, -58),
            new Vector2(480, 34));
        browserSearchInput.text = browserSearch;
        // NativeInput set its placeholder for the party name; it is replaced here for searching.
        if (browserSearchInput.placeholder is TMP_Text placeholder)
            placeholder.text = "Search party or leader";
        // Text is stored on each keystroke, but the list is filtered only when a rebuild happens,
        // such as the end-edit rebuild below.
        browserSearchInput.onValueChanged.AddListener(value => browserSearch = value);
        browserSearchInput.onEndEdit.AddListener(_ =>
        {
            browserPageIndex = 0;
            BuildWindow();
        });
        NativeButton(browser.transform, "REFRESH", new Vector2(516, -58), new Vector2(224, 34))
            .onClick.AddListener(() => PartyRpc.Client(PartyRpc.RequestBrowser));

        // Blank search keeps every entry; otherwise an entry matches when the text appears,
        // case-insensitively, in its party name or leader name.
        BrowserPartyEntry[] filtered = browserEntries.Where(entry => string.IsNullOrWhiteSpace(
            browserSearch) || entry.Name.IndexOf(browserSearch,
            StringComparison.OrdinalIgnoreCase) >= 0 || entry.LeaderName.IndexOf(
            browserSearch, StringComparison.OrdinalIgnoreCase) >= 0)
            .ToArray();
        // Four entries per page. Example: 9 matches give 3 pages, 0 matches still give 1; clamping
        // keeps the index valid after the list shrinks.
        int pages = Mathf.Max(1, Mathf.CeilToInt(filtered.Length / 4f));
        browserPageIndex = Mathf.Clamp(browserPageIndex, 0, pages - 1);
        BrowserPartyEntry[] visible = filtered.Skip(browserPageIndex * 4).Take(4)
            .ToArray();

        // Different message for an empty directory and for a search that matches nothing.
        if (filtered.Length == 0)
            Text(browser.transform, browserEntries.Count == 0
                ? "No parties available."
                : "No parties match your search.",
                new Vector2(20, -116), new Vector2(720, 30), 14, false,
                TextAlignmentOptions.TopLeft);

        // Rows start at -106 and step 56 px, so four rows fit above the pager at -354.
        float y = -106f;
        foreach (BrowserPartyEntry entry in visible)
        {
            Image row = MakeImage(browser.transform, "Party Browser Row",
                new Vector2(720, 50), new Vector2(20, y), Color.white, true);
            row.color = PartyPanelTint;
            Text(row.transform, entry.Name, new Vector2(12, -7), new Vector2(255, 21), 14,
                true, TextAlignmentOptions.TopLeft);
            Text(row.transform, "Leader: " + entry.LeaderName + "   Members: " + entry.Members
                + "   " + PartyManager.JoinModeLabel(entry.Visibility),
                new Vector2(12, -28), new Vector2(560, 18), 11, false,
                TextAlignmentOptions.TopLeft);
            // Invite-only parties get a label instead of a button; public parties join directly,
            // the rest send a join request.
            if (entry.Visibility == PartyVisibility.InviteOnly)
                Text(row.transform, "INVITE ONLY", new Vector2(586, -15),
                    new Vector2(122, 22), 12, true, TextAlignmentOptions.TopRight);
            else
            {
                string action = entry.Visibility == PartyVisibility.Public
                    ? "JOIN" : "REQUEST TO JOIN";
                Button button = NativeButton(row.transform, action, new Vector2(584, -9),
                    new Vector2(124, 32));
                // Id and RPC name are copied into locals so each row's closure keeps its own
                // party.
                string partyId = entry.PartyId;
                string rpc = entry.Visibility == PartyVisibility.Public
                    ? PartyRpc.Join : PartyRpc.RequestJoin;
                button.onClick.AddListener(() => PartyRpc.Client(rpc, partyId));
            }
            y -= 56f;
        }

        // The pager appears only with more than one page; PREV and NEXT are disabled at the ends.
        if (pages > 1)
        {
            Button previous = NativeButton(browser.transform, "PREV",
                new Vector2(240, -354), new Vector2(100, 30));
            previous.interactable = browserPageIndex > 0;
            previous.onClick.AddListener(() =>
            {
                browserPageIndex--;
                BuildWindow();
            });
            Text(browser.transform, (browserPageIndex + 1) + " / " + pages,
                new Vector2(350, -358), new Vector2(64, 22), 12, true,
                TextAlignmentOptions.Top);
            Button next = NativeButton(browser.transform, "NEXT",
                new Vector2(424, -354), new Vector2(100, 30));
            next.interactable = browserPageIndex + 1 < pages;
            next.onClick.AddListener(() =>
            {
                browserPageIndex++;
                BuildWindow();
            });
        }
    }

    /// <summary>
    /// Same pattern as OpenBrowser for the online player list, without an automatic refresh timer.
    /// </summary>
    private void OpenInvitePlayers()
    {
        page = PartyPage.InvitePlayers;
        onlinePlayers.Clear();
        invitePageIndex = 0;
        BuildWindow();
        if (!PartyRpc.Client(PartyRpc.RequestOnlinePlayers))
            ShowNotice("Party network is not ready yet.");
    }

    private void BuildInvitePlayersWindow()
    {
        if (window == null) return;

        GameObject players = Panel("Online Players Panel", window.transform,
            new Vector2(764, 400), true);
        players.GetComponent<RectTransform>().anchoredPosition = new Vector2(28, -105);

        Text(players.transform, "ONLINE PLAYERS", new Vector2(20, -20),
            new Vector2(320, 28), 20, true, TextAlignmentOptions.TopLeft);

        NativeButton(players.transform, "BACK", new Vector2(620, -18), new Vector2(120, 32))
            .onClick.AddListener(() =>
            {
                page = PartyPage.Hall;
                BuildWindow();
            });

        if (onlinePlayers.Count == 0)
            Text(players.transform, "No eligible online players found.",
                new Vector2(20, -72), new Vector2(720, 30), 14, false,
                TextAlignmentOptions.TopLeft);

        // Six players per page, rows stepping 45 px from -64; the index is clamped as in the
        // browser.
        int pages = Mathf.Max(1, Mathf.CeilToInt(onlinePlayers.Count / 6f));
        invitePageIndex = Mathf.Clamp(invitePageIndex, 0, pages - 1);
        float y = -64f;
        foreach (OnlinePlayerEntry entry in onlinePlayers.Skip(invitePageIndex * 6).Take(6))
        {
            Image row = MakeImage(players.transform, "Online Player Row",
                new Vector2(720, 40), new Vector2(20, y), Color.white, true);
            row.color = PartyPanelTint;
            string clan = string.IsNullOrEmpty(entry.ClanTag)
                ? string.Empty : " [" + entry.ClanTag + "]";
            Text(row.transform, entry.Name + clan, new Vector2(12, -9),
                new Vector2(390, 22), 14, false, TextAlignmentOptions.TopLeft);
            Text(row.transform, Mathf.RoundToInt(entry.Distance) + " m",
                new Vector2(402, -9), new Vector2(120, 22), 12, false,
                TextAlignmentOptions.TopRight);
            Button button = NativeButton(row.transform, "INVITE",
                new Vector2(568, -5), new Vector2(140, 30));
            // Copied per row so each INVITE button sends its own player's Id.
            long playerId = entry.PlayerId;
            button.onClick.AddListener(() => PartyRpc.Client(PartyRpc.Invite, playerId));
            y -= 45f;
        }

        if (pages <= 1)
            return;

        Button previous = NativeButton(players.transform, "PREV",
            new Vector2(240, -354), new Vector2(100, 30));
        previous.interactable = invitePageIndex > 0;
        previous.onClick.AddListener(() =>
        {
            invitePageIndex--;
            BuildWindow();
        });
        Text(players.transform, (invitePageIndex + 1) + " / " + pages,
            new Vector2(350, -358), new Vector2(64, 22), 12, true,
            TextAlignmentOptions.Top);
        Button next = NativeButton(players.transform, "NEXT",
            new Vector2(424, -354), new Vector2(100, 30));
        next.interactable = invitePageIndex + 1 < pages;
        next.onClick.AddListener(() =>
        {
            invitePageIndex++;
            BuildWindow();
        });
    }

    /// <summary>
    /// Falls back to the hall when there is no party or the selected member is no longer in it.
    /// </summary>
    private void BuildMemberActionsWindow()
    {
        if (window == null || snapshot == null)
        {
            page = PartyPage.Hall;
            BuildWindow();
            return;
        }

        GameObject actions = Panel("Party Member Actions Panel", window.transform,
            new Vector2(764, 400), true);
        actions.GetComponent<RectTransform>().anchoredPosition = new Vector2(28, -105);

        PartySnapshot.MemberState? member = snapshot.Members.FirstOrDefault(candidate =>
            candidate.Id == selectedMemberId);
        if (member == null)
        {
            page = PartyPage.Hall;
            BuildWindow();
            return;
        }

        Text(actions.transform, "PARTY MEMBER", new Vector2(24, -24), new Vector2(300, 28),
            20, true, TextAlignmentOptions.TopLeft);
        Text(actions.transform, member.Name + (string.IsNullOrEmpty(member.ClanTag)
            ? string.Empty : " [" + member.ClanTag + "]"),
            new Vector2(24, -69), new Vector2(500, 30), 18, false,
            TextAlignmentOptions.TopLeft);
        Text(actions.transform, member.Online
            ? "Online • " + Mathf.RoundToInt(member.Distance) + " m" : "Offline",
            new Vector2(24, -108), new Vector2(500, 28), 14, false,
            TextAlignmentOptions.TopLeft);

        NativeButton(actions.transform, "BACK", new Vector2(620, -18), new Vector2(120, 32))
            .onClick.AddListener(() =>
            {
                page = PartyPage.Hall;
                BuildWindow();
            });

        long localId = Player.m_localPlayer?.GetPlayerID() ?? 0L;
        // Transfer and kick are offered only to the leader, and not for the leader's own entry.
        if (snapshot.Leader == localId && selectedMemberId != localId)
        {
            NativeButton(actions.transform, "TRANSFER LEADER",
                new Vector2(24, -170), new Vector2(280, 40))
                .onClick.AddListener(() =>
                {
                    // Sets the page without rebuilding; the hall appears on the next BuildWindow,
                    // such as one triggered by SetSnapshot.
                    page = PartyPage.Hall;
                    PartyRpc.Client(PartyRpc.TransferLeader, selectedMemberId);
                });
            NativeButton(actions.transform, "KICK MEMBER",
                new Vector2(24, -224), new Vector2(280, 40))
                .onClick.AddListener(() =>
                {
                    page = PartyPage.Hall;
                    PartyRpc.Client(PartyRpc.Kick, selectedMemberId);
                });
        }
        else
            Text(actions.transform, "Only the party leader can transfer leadership or remove another member.",
                new Vector2(24, -170), new Vector2(620, 60), 14, false,
                TextAlignmentOptions.TopLeft);
    }

    /// <summary>
    /// Three mode buttons on one row, with the selected mode marked by ▶. Parents wider than 300
    /// get 130-wide buttons with a 12 gap, starting at 24, 166 and 308. Narrower ones get 68-wide
    /// buttons with a 4 gap, starting at 18, 90 and 162, which ends at 230 inside the 254-wide
    /// guide panel.
    /// </summary>
    private void JoinModeButtons(Transform parent, PartyVisibility selected, float y,
        Action<PartyVisibility> action)
    {
        bool enlarged = Rect(parent.gameObject).rect.width > 300f;
        float margin = enlarged ? 24f : 18f;
        float width = enlarged ? 130f : 68f;
        float gap = enlarged ? 12f : 4f;

        NativeButton(parent, selected == PartyVisibility.Public ? "▶ PUBLIC" : "PUBLIC",
            new Vector2(margin, y), new Vector2(width, 30)).onClick.AddListener(
            () => action(PartyVisibility.Public));
        NativeButton(parent, selected == PartyVisibility.RequestToJoin
            ? "▶ REQUEST" : "REQUEST",
            new Vector2(margin + width + gap, y), new Vector2(width, 30)).onClick.AddListener(
            () => action(PartyVisibility.RequestToJoin));
        NativeButton(parent, selected == PartyVisibility.InviteOnly ? "▶ INVITE" : "INVITE",
            new Vector2(margin + (width + gap) * 2f, y), new Vector2(width, 30)).onClick.AddListener(
            () => action(PartyVisibility.InviteOnly));
    }

    /// <summary>
    /// Redraws the popup from the pending fields and brings it to the front.
    /// </summary>
    private void ShowInvite()
    {
        if (invite == null) return;
        Clear(invite);
        Text(invite.transform, "PARTY INVITATION", new Vector2(22, -24),
            new Vector2(386, 28), 20, true, TextAlignmentOptions.TopLeft);
        Text(invite.transform, pendingInviterName + " invites you to join:\n"
            + pendingInvitePartyName, new Vector2(22, -66), new Vector2(386, 50), 15,
            false, TextAlignmentOptions.TopLeft);
        NativeButton(invite.transform, "ACCEPT", new Vector2(22, -120),
            new Vector2(160, 34)).onClick.AddListener(() =>
            {
                // The answer uses the current pending Id, which is then cleared, so Update does
                // not reopen the popup.
                PartyRpc.Client(PartyRpc.InviteResponse, PendingInviteId, true);
                PendingInviteId = string.Empty;
                invite.SetActive(false);
            });
        NativeButton(invite.transform, "DECLINE", new Vector2(195, -120),
            new Vector2(160, 34)).onClick.AddListener(() =>
            {
                PartyRpc.Client(PartyRpc.InviteResponse, PendingInviteId, false);
                PendingInviteId = string.Empty;
                invite.SetActive(false);
            });
        invite.transform.SetAsLastSibling();
        invite.SetActive(true);
    }

    /// <summary>
    /// Top-left panels use the inner sprite with the party tint and are positioned from the
    /// parent's top-left; others use the window sprite and are centered.
    /// </summary>
    private GameObject Panel(string name, Transform parent, Vector2 size, bool topLeft)
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer),
            typeof(Image));
        go.transform.SetParent(parent, false);
        ApplyImageStyle(go.GetComponent<Image>(), topLeft ? nativeInnerImage
            : nativeWindowImage, Color.white);
        if (topLeft) go.GetComponent<Image>().color = PartyPanelTint;
        RectTransform rect = Rect(go);
        rect.anchorMin = rect.anchorMax = topLeft
            ? new Vector2(0, 1)
            : new Vector2(0.5f, 0.5f);
        rect.pivot = topLeft ? new Vector2(0, 1)
            : new Vector2(0.5f, 0.5f);
        rect.sizeDelta = size;
        return go;
    }

    /// <summary>
    /// Creates an image positioned from the parent's top-left, where negative y goes down. It
    /// ignores raycasts so it never blocks buttons beneath it.
    /// </summary>
    private Image MakeImage(Transform parent, string name, Vector2 size,
        Vector2 pos, Color color, bool nativeInnerStyle)
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer),
            typeof(Image));
        go.transform.SetParent(parent, false);
        Image image = go.GetComponent<Image>();
        ApplyImageStyle(image, nativeInnerStyle ? nativeInnerImage : null, color);
        image.raycastTarget = false;
        RectTransform rect = Rect(go);
        rect.anchorMin = rect.anchorMax = new Vector2(0, 1);
        rect.pivot = new Vector2(0, 1);
        rect.anchoredPosition = pos;
        rect.sizeDelta = size;
        return image;
    }

    /// <summary>
    /// Copies sprite, slicing and material from the template. The template's color is used only if
    /// its alpha exceeds 0.05, so a near-transparent source does not make the new image invisible.
    /// </summary>
    private static void ApplyImageStyle(Image target, Image? source, Color fallbackColor)
    {
        if (source != null)
        {
            target.sprite = source.sprite;
            target.overrideSprite = source.overrideSprite;
            target.type = source.type;
            target.preserveAspect = source.preserveAspect;
            target.fillCenter = source.fillCenter;
            target.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
            target.material = source.material;
            target.color = source.color.a > 0.05f ? source.color : fallbackColor;
        }
        else
            target.color = fallbackColor;
    }

    /// <summary>
    /// Clones the game's input field and replaces its change and end-edit events with fresh ones,
    /// so listeners copied from the template never run. Input is limited to a single line of 48
    /// characters.
    /// </summary>
    private TMP_InputField NativeInput(Transform parent, Vector2 pos, Vector2 size)
    {
        GameObject go = UnityEngine.Object.Instantiate(
            nativeInputTemplate!.gameObject, parent, false);
        go.name = "PartyNameInput";
        go.SetActive(true);
        RectTransform rect = Rect(go);
        rect.anchorMin = rect.anchorMax = new Vector2(0, 1);
        rect.pivot = new Vector2(0, 1);
        rect.anchoredPosition = pos;
        rect.sizeDelta = size;
        TMP_InputField input = go.GetComponent<TMP_InputField>();
        input.onValueChanged = new TMP_InputField.OnChangeEvent();
        input.onEndEdit = new TMP_InputField.SubmitEvent();
        input.text = string.Empty;
        input.characterLimit = 48;
        input.lineType = TMP_InputField.LineType.SingleLine;
        input.contentType = TMP_InputField.ContentType.Standard;
        if (input.placeholder is TMP_Text placeholder)
            placeholder.text = "Enter party name";
        return input;
    }

    /// <summary>
    /// Clones the template button and destroys its UIInputHandler and UIDragHandler components. It
    /// then replaces onClick so only listeners added here run, and writes the label into a TMP or
    /// legacy text child, whichever exists.
    /// </summary>
    private Button NativeButton(Transform parent, string label, Vector2 pos, Vector2 size)
    {
        GameObject go = UnityEngine.Object.Instantiate(
            nativeButtonTemplate!.gameObject, parent, false);
        go.name = "WeldeTor Button " + label;
        go.SetActive(true);
        foreach (UIInputHandler? handler in go.GetComponentsInChildren<UIInputHandler>(true))
            UnityEngine.Object.Destroy(handler);
        foreach (UIDragHandler? handler in go.GetComponentsInChildren<UIDragHandler>(true))
            UnityEngine.Object.Destroy(handler);
        Button button = go.GetComponent<Button>();
        button.onClick = new Button.ButtonClickedEvent();
        button.interactable = true;
        RectTransform rect = Rect(go);
        rect.anchorMin = rect.anchorMax = new Vector2(0, 1);
        rect.pivot = new Vector2(0, 1);
        rect.anchoredPosition = pos;
        rect.sizeDelta = size;
        TMP_Text? tmp = go.GetComponentInChildren<TMP_Text>(true);
        if (tmp != null) tmp.text = label;
        UnityEngine.UI.Text? legacy = go.GetComponentInChildren<UnityEngine.UI.Text>(true);
        if (legacy != null) legacy.text = label;
        return button;
    }

    /// <summary>
    /// Headings (gold) use the heading font, material and color, falling back to the body font.
    /// Text wraps, ends in an ellipsis when it overflows, and ignores raycasts.
    /// </summary>
    private TMP_Text Text(Transform parent, string value, Vector2 pos, Vector2 size,
        float fontSize, bool gold, TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft)
    {
        GameObject go = new GameObject("WeldeTor Text", typeof(RectTransform),
            typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        go.transform.SetParent(parent, false);
        TextMeshProUGUI text = go.GetComponent<TextMeshProUGUI>();
        text.font = gold ? headingFont ?? font : font;
        Material? sharedMaterial = gold ? headingFontMaterial ?? fontMaterial : fontMaterial;
        if (sharedMaterial != null)
            text.fontSharedMaterial = sharedMaterial;
        text.fontSize = fontSize;
        text.color = gold ? headingTextColor : bodyTextColor;
        text.text = value;
        text.alignment = alignment;
        text.textWrappingMode = TextWrappingModes.Normal;
        text.overflowMode = TextOverflowModes.Ellipsis;
        text.raycastTarget = false;
        RectTransform rect = Rect(go);
        rect.anchorMin = rect.anchorMax = new Vector2(0, 1);
        rect.pivot = new Vector2(0, 1);
        rect.anchoredPosition = pos;
        rect.sizeDelta = size;
        return text;
    }

    private static RectTransform Rect(GameObject gameObject)
        => gameObject.GetComponent<RectTransform>();

    /// <summary>
    /// Destroys children from the last index down; Unity destroys them at the end of the frame.
    /// </summary>
    private static void Clear(GameObject root)
    {
        for (int i = root.transform.childCount - 1; i >= 0; i--)
            UnityEngine.Object.Destroy(root.transform.GetChild(i).gameObject);
    }

    /// <summary>
    /// Full slash-separated path from the root; used only in the setup log message.
    /// </summary>
    private static string HierarchyPath(Transform target)
    {
        string path = target.name;
        while (target.parent != null)
        {
            target = target.parent;
            path = target.name + "/" + path;
        }
        return path;
    }
}
