/*
 * Adds a public-lobby tab to the game's Join Game screen by cloning the native button and input
 * controls, searching Steam matchmaking, and joining through the game's own SteamManager after
 * re-checking version, free slots and the host's published mod list. As host, the player can set a
 * lobby name and capacity, opt in to listing the lobby as Public, and the plugin writes a chunked
 * mod manifest into lobby data. A pause-menu player panel adds per-player voice volume and, for
 * the host, kick and ban actions that send a JSON notice over lobby chat and kick shortly after;
 * bans persist in a JSON file mirrored into a config list. Update drives the menu, the moderation
 * queue, request timeouts and once-per-second publishing, while LateUpdate keeps any open modal on
 * top by disabling other canvases' raycasters. Steam results arrive through lazily created
 * callbacks, and the steps share state through fields such as searching, joining, pendingJoin and
 * listDirty.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using FishNet.Connection;
using FishNet.Object;
using HarmonyLib;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace LocalLobbyBrowser
{
    /// <summary>
    /// The GUID here is also the stem of the Harmony id used for the pause and capacity patches in
    /// InitManagement.
    /// </summary>
    [BepInPlugin("local.howtofish.lobbybrowser", "How to Fish Lobby Browser", "0.6.1")]
    public sealed class LobbyBrowserPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Snapshot of the last search: OnSearch fills it with unique lobby ids sorted by player
        /// count, highest first, and RenderLobbies draws only the entries that match the search
        /// query.
        /// </summary>
        private readonly List<Lobby> lobbies = new List<Lobby>();
        /// <summary>
        /// Status strings are kept in Russian, because the Translations keys are Russian, and are
        /// turned into English by Localize only when they are shown.
        /// </summary>
        private string status = "Обновите список, чтобы найти открытые лобби.";
        private string query = "";
        private ButtonManager hostingManager;
        private GameObject createWindow;
        /// <summary>
        /// createWasOpen and modeWasPublic hold the previous frame's state, so SyncHosting can tell
        /// when the create window has just opened and when the host switches away from public mode.
        /// </summary>
        private bool createWasOpen;
        private bool modeWasPublic;
        /// <summary>
        /// Bound in InitManagement with an accepted range of 2 to 8; the HostCapacity prefix and
        /// TryPublish both read it.
        /// </summary>
        private ConfigEntry<int> capacity;
        private TMP_Text capacityText;
        /// <summary>
        /// Comma-separated Steam ids that is kept equal to the active entries in banHistory;
        /// IsBanned does exact matching on this list.
        /// </summary>
        private ConfigEntry<string> banned;
        /// <summary>
        /// Static handle for the static Harmony prefixes (HostCapacity, AllowPauseInput), which
        /// cannot reach instance fields any other way.
        /// </summary>
        private static LobbyBrowserPlugin active;
        private HarmonyLib.Harmony harmony;
        /// <summary>
        /// Maps Russian source text to English. Localize applies the longest keys first, so "Лобби
        /// не найдены" becomes "No lobbies found" before the shorter "Лобби " key could turn it
        /// into "Lobby не найдены".
        /// </summary>
        private static readonly Dictionary<string, string> Translations = new Dictionary<string, string>
        {
            { "Открытые лобби", "Public lobbies" },
            { "По ID / друзья", "ID / friends" },
            { "Поиск лобби", "Search lobbies" },
            { "Обновить", "Refresh" },
            { "Steam  ·  Весь мир  ·  ", "Steam  ·  Worldwide  ·  " },
            { "Лобби не найдены", "No lobbies found" },
            { "Название сервера", "Server name" },
            { "Только моя версия", "Same version only" },
            { "В списке серверов", "List my server" },
            { "Войти", "Join" },
            { "Обновите список, чтобы найти открытые лобби.", "Refresh to find public lobbies." },
            { "Steam не ответил вовремя. Повторите поиск.", "Steam timed out. Try again." },
            { "Сначала выйдите из текущей игры.", "Leave the current session first." },
            { "Steam ещё не готов. Дождитесь подключения к Steam в меню.", "Waiting for Steam connection." },
            { "Steam отклонил запрос поиска.", "Steam rejected the search." },
            { "Поиск лобби…", "Searching…" },
            { "Не удалось начать поиск: ", "Search failed: " },
            { "Лобби ", "Lobby " },
            { "Ошибка связи со Steam. Попробуйте обновить список.", "Steam connection failed. Refresh to retry." },
            { "Найдено лобби: ", "Lobbies found: " },
            { "Ошибка чтения списка: ", "Could not read lobbies: " },
            { "Версия отличается или нет свободного места.", "Version mismatch or lobby full." },
            { "Проверяем, что лобби ещё доступно…", "Checking lobby availability…" },
            { "Лобби больше не доступно.", "Lobby is no longer available." },
            { "Ошибка подключения: ", "Connection failed: " },
            { "Лобби закрыто. Обновите список.", "Lobby closed. Refresh the list." },
            { "Лобби заполнено или версия игры не совпадает.", "Lobby full or version mismatch." },
            { "Подключаемся через штатное меню игры…", "Joining lobby…" },
            { "Лобби принято Steam; подключение продолжает игра.", "Lobby joined. Connecting to the game…" },
            { "Steam отказал во входе (код ", "Steam denied entry (code " },
            { "). Обновите список.", "). Refresh the list." }
        };
        /// <summary>
        /// Parallel to ReasonEn. A ban or kick reason is stored as its index in string form, so "4"
        /// means the last entry, the catch-all reason.
        /// </summary>
        private static readonly string[] ReasonRu = { "Помехи игре", "Оскорбления", "Спам / громкий микрофон", "Читы / нечестная игра", "Другое" };
        private static readonly string[] ReasonEn = { "Disruptive behaviour", "Abuse / harassment", "Spam / loud microphone", "Cheating", "Other" };
        /// <summary>
        /// Every ban ever made, persisted to BanFile. Unbanning sets Active to false and keeps the
        /// entry, so the history view can list past bans.
        /// </summary>
        private readonly List<BanEntry> banHistory = new List<BanEntry>();
        /// <summary>
        /// Steam id to the unscaled time at which the kick should happen. The chat notice goes out
        /// first and UpdateModeration kicks once the 1.5 s delay has passed.
        /// </summary>
        private readonly Dictionary<ulong, float> queuedKicks = new Dictionary<ulong, float>();
        /// <summary>
        /// Lobby in which each kick was queued; a due kick is dropped if the host is now in a
        /// different lobby.
        /// </summary>
        private readonly Dictionary<ulong, ulong> kickLobbies = new Dictionary<ulong, ulong>();
        /// <summary>
        /// Downloaded icon textures keyed by package string, shared by every mod list modal and
        /// destroyed in ReleaseModIcons.
        /// </summary>
        private readonly Dictionary<string, Texture2D> modIcons = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Join buttons from the last RenderLobbies pass, so UpdateMenu can toggle them when the
        /// busy state changes without rebuilding rows.
        /// </summary>
        private readonly List<Button> connectButtons = new List<Button>();
        /// <summary>
        /// Each raycaster's enabled state from before the modal first disabled it. Only the first
        /// value is stored, so the repeated calls from LateUpdate cannot record the forced false.
        /// </summary>
        private readonly Dictionary<GraphicRaycaster, bool> blockedCanvases = new Dictionary<GraphicRaycaster, bool>();
        /// <summary>
        /// One config entry per remote player, bound lazily under the Voice section with a range of
        /// 0 to 1 and a default of full volume.
        /// </summary>
        private readonly Dictionary<ulong, ConfigEntry<float>> voiceLevels = new Dictionary<ulong, ConfigEntry<float>>();
        /// <summary>
        /// Starts true so the first visible frame draws the list; anything that changes lobbies,
        /// query, language or busy state sets it again.
        /// </summary>
        private bool listDirty = true;
        private RectTransform joinRoot;
        private RectTransform background;
        private RectTransform browser;
        /// <summary>
        /// The native join-by-ID/friends layout, which SelectTab shows in place of the browser.
        /// </summary>
        private RectTransform originalLayout;
        private RectTransform content;
        /// <summary>
        /// Inactive holder for the cloned templates and fresh MakeButton clones; CleanupMenu
        /// destroys it.
        /// </summary>
        private RectTransform staging;
        private Button buttonTemplate;
        private Button refreshButton;
        private Button versionButton;
        private Button publishButton;
        private Button serversTab;
        private Button directTab;
        /// <summary>
        /// Which tab is shown. The browser auto-refreshes on becoming visible only while this is
        /// true.
        /// </summary>
        private bool serversSelected = true;
        private TMP_InputField inputTemplate;
        private TMP_InputField searchInput;
        private TMP_InputField serverNameInput;
        private TMP_Text textTemplate;
        private TMP_Text statusText;
        private TMP_Text emptyTitle;
        private TMP_Text versionLabel;
        private TMP_Text publishLabel;
        /// <summary>
        /// The three Steam handlers are created on first use by EnsureCallbacks and disposed in
        /// OnDestroy.
        /// </summary>
        private Steamworks.CallResult<LobbyMatchList_t> searchResult;
        private Steamworks.Callback<LobbyDataUpdate_t> dataUpdate;
        private Steamworks.Callback<LobbyEnter_t> entered;
        private ConfigEntry<string> serverName;
        private ConfigEntry<bool> compatibleOnly;
        private ConfigEntry<bool> publish;
        /// <summary>
        /// The previous frame's visibility, so Refresh runs only on the change from hidden to
        /// shown.
        /// </summary>
        private bool wasVisible;
        /// <summary>
        /// Once BuildMenu throws, this stays true and integration is not retried for the rest of
        /// the session.
        /// </summary>
        private bool uiFailed;
        /// <summary>
        /// BuildMenu retry throttle: while the native menu is not found yet, a new attempt is made
        /// at most every 0.5 s.
        /// </summary>
        private float nextUi;
        private bool searching;
        private bool joining;
        /// <summary>
        /// Shared timeout for both searching and joining; Update clears both flags once unscaled
        /// time passes it.
        /// </summary>
        private float deadline;
        /// <summary>
        /// TryPublish runs at most once per second of unscaled time.
        /// </summary>
        private float nextPublish;
        /// <summary>
        /// Lobby id awaiting a LobbyDataUpdate during a join; 0 means no check is pending, and
        /// OnData clears it once the join request goes to the game.
        /// </summary>
        private ulong pendingJoin;
        /// <summary>
        /// Lobby id already switched to Public, so SetLobbyType is called once per lobby.
        /// </summary>
        private ulong published;
        /// <summary>
        /// shownStatus and shownBusy hold what the UI last showed, so text and button states are
        /// rewritten only when they change.
        /// </summary>
        private string shownStatus;
        private bool shownBusy;
        /// <summary>
        /// Nullable so the first UpdateLanguage call always applies labels, whichever language is
        /// active.
        /// </summary>
        private bool? lastRussian;
        /// <summary>
        /// Native object whose activeSelf is read as "create window is in public mode".
        /// </summary>
        private GameObject createPublicMode;
        private Steamworks.Callback<LobbyChatMsg_t> moderationChat;
        private GameObject modalRoot;
        private RectTransform modalPanel;
        private Action modalLanguage;
        private bool modalRussian;
        /// <summary>
        /// Set when the ban file could not be read. While it is non-null, saving is refused, so a
        /// failed read cannot overwrite the file with a partial history.
        /// </summary>
        private string historyError;
        private ServerMods ownMods;
        /// <summary>
        /// ownMods is computed once by Inventory and reused; ownModsJson is its serialized form,
        /// cut into lobby-data chunks by PublishMods.
        /// </summary>
        private string ownModsJson;
        /// <summary>
        /// Lobby whose mod chunks were all written. It is set only after a full write, so a failed
        /// write is retried on the next publish tick.
        /// </summary>
        private ulong manifestLobby;

        private void Awake()
        {
            // Runs first because it binds capacity and banned, which LoadBanHistory and the
            // Harmony prefixes need before any other step.
            InitManagement();
            serverName = Config.Bind("Hosting", "ServerName", "", "Custom lobby name. Empty keeps the game default.");
            compatibleOnly = Config.Bind("Browser", "SameVersionOnly", true, "Only search lobbies with the same game version.");
            publish = Config.Bind("Hosting", "PublishMyOpenSessions", false, "Explicit opt-in: publish YOUR open sessions as Steam Public. Private sessions are never published.");
            Logger.LogInfo("Lobby Browser loaded. Integrated into Join Game. Host publication is opt-in.");
        }

        /// <summary>
        /// True only when the Unity Localization selected locale code starts with "ru", for example
        /// "ru" or "ru-RU"; with no selected locale the UI is in English.
        /// </summary>
        private static bool Russian
        {
            get
            {
                var locale = UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale;
                return locale != null && locale.Identifier.Code.StartsWith("ru", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Russian text passes through unchanged. Otherwise every known Russian fragment is
        /// replaced, longest first, which also covers composed strings such as "Найдено лобби: 5",
        /// which becomes "Lobbies found: 5".
        /// </summary>
        private static string Localize(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            if (Russian) return text;
            foreach (var item in Translations.OrderByDescending(x => x.Key.Length)) text = text.Replace(item.Key, item.Value);
            return text;
        }

        private void UpdateLanguage()
        {
            // Does nothing until the language differs from the one last applied, so the full label
            // walk happens once per switch rather than every frame.
            bool russian = Russian; if (lastRussian == russian) return; lastRussian = russian;
            // Native labels inside the join screen that match a translation key or value are
            // switched too, since the same dictionary is used in both directions.
            if (joinRoot) foreach (var text in joinRoot.GetComponentsInChildren<TMP_Text>(true)) TranslateLabel(text, russian);
            if (publishButton) foreach (var text in publishButton.transform.parent.GetComponentsInChildren<TMP_Text>(true)) TranslateLabel(text, russian);
            if (versionLabel) SetVersionLabel();
            if (publishLabel) SetPublishLabel();
            // Clearing shownStatus forces UpdateMenu to rewrite the status text, and listDirty
            // rebuilds rows whose default names are localized.
            shownStatus = null; listDirty = true;
        }

        private static void TranslateLabel(TMP_Text t, bool ru)
        {
            string s = t.text;
            // Reverse direction: English values are replaced with their Russian keys, longest key
            // first, to restore labels that were earlier translated to English.
            if (ru) foreach (var item in Translations.OrderByDescending(x => x.Key.Length)) s = s.Replace(item.Value, item.Key);
            else s = Localize(s);
            t.text = s;
        }

        private string BanFile { get { return Path.Combine(Paths.ConfigPath, "LobbyBrowser-bans.json"); } }

        private string ReasonText(string reason)
        {
            // A numeric reason from 0 to 4 becomes the localized label, for example "2" gives the
            // spam/microphone text. Any other value, such as "7" or free text from a notice, is
            // shown after BrowserPolicy.Clean with a length of 160.
            int i; return int.TryParse(reason, out i) && i >= 0 && i < ReasonRu.Length ? (Russian ? ReasonRu : ReasonEn)[i] : BrowserPolicy.Clean(reason, 160);
        }

        private string BanReason(ulong id)
        {
            // Uses the most recent active entry for the id; with none, or a null reason, it falls
            // back to "4", the catch-all reason.
            var latest = banHistory.LastOrDefault(x => x.SteamId == id.ToString() && x.Active);
            return latest == null || latest.Reason == null ? "4" : latest.Reason;
        }

        private void LoadBanHistory()
        {
            try
            {
                // A file that parses to null adds nothing; a read or parse exception goes to the
                // catch and sets historyError.
                if (File.Exists(BanFile)) banHistory.AddRange(Parse<BanEntry[]>(File.ReadAllText(BanFile)) ?? new BanEntry[0]);
                foreach (string id in banned.Value.Split(','))
                {
                    // Ids listed in config but missing from the file get a placeholder entry with
                    // the catch-all reason and an empty date, so the history view can still show
                    // and unban them.
                    if (ulong.TryParse(id, out _) && !banHistory.Any(x => x.SteamId == id && x.Active)) banHistory.Add(new BanEntry { SteamId = id, Name = id, Reason = "4", BannedUtc = "", Active = true });
                }
                // Rewrites the config list from active entries only, dropping ids that do not
                // parse and any duplicates.
                banned.Value = string.Join(",", banHistory.Where(x => x.Active && ulong.TryParse(x.SteamId, out _)).Select(x => x.SteamId).Distinct());
            }
            catch (Exception ex) { historyError = ex.Message; Logger.LogWarning("Could not read ban history: " + ex); }
        }

        private bool SaveBanHistory()
        {
            try
            {
                // Refuses to write while the load had failed, so the file on disk is not replaced
                // by the partial in-memory list.
                if (historyError != null) return false;
                // The data goes to a .tmp file first, then replaces the real file and keeps the
                // old one as .bak; with no existing file the temp file is simply moved into place.
                string tmp = BanFile + ".tmp"; File.WriteAllText(tmp, Json(banHistory.ToArray()));
                if (File.Exists(BanFile)) File.Replace(tmp, BanFile, BanFile + ".bak"); else File.Move(tmp, BanFile);
                return true;
            }
            catch (Exception ex) { Logger.LogWarning("Could not save ban history: " + ex); return false; }
        }

        private void ShowModeration(ulong id, bool ban)
        {
            // Only the lobby host may moderate, and never themselves.
            if (!IsHost() || id == Steamworks.SteamUser.GetSteamID().m_SteamID) return;
            string name = BrowserPolicy.Clean(Steamworks.SteamFriends.GetFriendPersonaName(new CSteamID(id)), 40);
            // Index into ReasonRu/ReasonEn, captured by the lambdas below and cycled by the choice
            // button.
            int reason = 0;
            OpenModal("", 900, 410);
            var title = modalPanel.GetComponentsInChildren<TMP_Text>()[0];
            var target = Label(modalPanel, name, 29); Top(target.rectTransform, 32, 102, -32, 48);
            Button choiceButton = null;
            // Rewrites title and reason text in the current language; it is called after each
            // reason change and from modalLanguage.
            Action refresh = () => { title.text = ban ? (Russian ? "Забанить игрока" : "Ban player") : (Russian ? "Исключить игрока" : "Kick player"); if (choiceButton) choiceButton.GetComponentInChildren<TMP_Text>().text = (Russian ? "Причина: " : "Reason: ") + (Russian ? ReasonRu : ReasonEn)[reason] + "  ›"; };
            // Each click advances the reason and wraps with the array length: 0, 1, 2, 3, 4, then
            // back to 0.
            choiceButton = MakeButton(modalPanel, "", () => { reason = (reason + 1) % ReasonRu.Length; refresh(); }); Top(choiceButton.transform as RectTransform, 32, 174, -32, 62);
            // When the ban cannot be saved the modal stays open with an error. On success,
            // clearing playerSignature makes UpdatePlayers rebuild the player panel.
            var yes = ModalButton("", () => { if (!QueueModeration(id, ban, reason.ToString(), true)) { target.text = Russian ? "Не удалось сохранить бан. Повторите попытку." : "Could not save the ban. Please try again."; return; } CloseModal(); playerSignature = null; }, 32, 470);
            var no = ModalButton("", CloseModal, 470, 32);
            // LateUpdate calls modalLanguage when the locale changes, so every label here is set
            // through it rather than once.
            modalLanguage = () => { refresh(); yes.GetComponentInChildren<TMP_Text>().text = Russian ? "Подтвердить" : "Confirm"; no.GetComponentInChildren<TMP_Text>().text = Russian ? "Отмена" : "Cancel"; }; modalLanguage();
            EventSystem.current?.SetSelectedGameObject(choiceButton.gameObject);
        }

        private bool QueueModeration(ulong id, bool ban, string reason, bool record)
        {
            // Rejected outside hosting, for id 0 and for the local user; the return value tells
            // ShowModeration whether to close.
            if (!IsHost() || id == 0 || id == Steamworks.SteamUser.GetSteamID().m_SteamID) return false;
            // A player with a kick already pending is not notified twice; this counts as success.
            if (queuedKicks.ContainsKey(id)) return true;
            // record is false for automatic re-kicks of banned players from UpdatePlayers, which
            // must not add duplicate history entries.
            if (record && ban)
            {
                if (historyError != null) return false;
                var entry = new BanEntry { SteamId = id.ToString(), Name = BrowserPolicy.Clean(Steamworks.SteamFriends.GetFriendPersonaName(new CSteamID(id)), 64), Reason = reason, BannedUtc = DateTime.UtcNow.ToString("o"), Active = true };
                banHistory.Add(entry);
                // If saving fails the new entry is taken out again, so memory and disk stay the
                // same and the caller can show an error.
                if (!SaveBanHistory()) { banHistory.Remove(entry); return false; }
                // The config list gains the id only when it is missing, keeping it free of
                // duplicates.
                if (!IsBanned(id)) banned.Value = string.IsNullOrEmpty(banned.Value) ? id.ToString() : banned.Value + "," + id;
            }
            var message = new ModerationMessage { Target = id, Ban = ban, Reason = reason };
            var bytes = Encoding.UTF8.GetBytes(Json(message));
            // The notice goes to the whole current lobby as a chat message. OnModerationMessage on
            // each client checks whether the notice targets it.
            SteamMatchmaking.SendLobbyChatMsg(SteamManager.CurrentLobbyID, bytes, bytes.Length);
            // The kick itself is deferred; UpdateModeration performs it once the 1.5 s delay has
            // passed.
            queuedKicks[id] = Time.unscaledTime + 1.5f;
            kickLobbies[id] = SteamManager.CurrentLobbyID.m_SteamID;
            return true;
        }

        private void UpdateModeration()
        {
            // The chat handler can only be created once Steam is ready, so creation is retried
            // every frame until it succeeds.
            if (moderationChat == null && SteamReady()) moderationChat = Steamworks.Callback<LobbyChatMsg_t>.Create(OnModerationMessage);
            // Iterates a copy because due rows are removed inside the loop.
            foreach (var row in queuedKicks.ToArray()) if (Time.unscaledTime >= row.Value)
                {
                    queuedKicks.Remove(row.Key);
                    ulong lobbyId;
                    // The kick runs only when the user is still host of the lobby in which it was
                    // queued; otherwise the queued entry is dropped without a kick.
                    if (IsHost() && kickLobbies.TryGetValue(row.Key, out lobbyId) && lobbyId == SteamManager.CurrentLobbyID.m_SteamID) ConnectionManager.Instance.KickSteamUserIfConnected(new CSteamID(row.Key));
                    kickLobbies.Remove(row.Key);
                }
        }

        private void OnModerationMessage(LobbyChatMsg_t data)
        {
            try
            {
                // Client side only: ignored when not in a lobby, when the message is for another
                // lobby, or when this user is the host.
                var lobby = SteamManager.CurrentLobbyID; if (lobby == CSteamID.Nil || data.m_ulSteamIDLobby != lobby.m_SteamID || IsHost()) return;
                // Only chat sent by the lobby owner can carry a moderation notice.
                var owner = Steamworks.SteamMatchmaking.GetLobbyOwner(lobby); if (owner.m_SteamID != data.m_ulSteamIDUser) return;
                var buffer = new byte[4096]; CSteamID speaker; EChatEntryType type;
                // Reads the entry into a fixed 4096-byte buffer; the checks below reject other
                // senders, empty or oversized results and non-chat entries.
                int size = Steamworks.SteamMatchmaking.GetLobbyChatEntry(lobby, (int)data.m_iChatID, out speaker, buffer, buffer.Length, out type);
                if (speaker != owner || size < 1 || size > buffer.Length || type != EChatEntryType.k_EChatEntryTypeChatMsg) return;
                // Trailing NULs are removed before the protocol marker is searched, so ordinary
                // chat is skipped cheaply without JSON parsing.
                var text = Encoding.UTF8.GetString(buffer, 0, size).TrimEnd('\0'); if (!text.Contains(ModerationPolicy.Protocol)) return;
                var message = Parse<ModerationMessage>(text);
                // ModerationPolicy.AcceptNotice decides whether this notice applies to the local
                // user; if it returns false nothing happens.
                if (!ModerationPolicy.AcceptNotice(lobby.m_SteamID, data.m_ulSteamIDLobby, speaker.m_SteamID, owner.m_SteamID, message.Target, Steamworks.SteamUser.GetSteamID().m_SteamID, message.Protocol, message.Reason)) return;
                // The target leaves the lobby and returns to the main menu before the explanation
                // modal opens.
                SteamManager.LeaveLobby(); MainMenuManager.ToggleMenu(true);
                OpenModal("", 900, 370); var title = modalPanel.GetComponentsInChildren<TMP_Text>()[0];
                var body = Label(modalPanel, "", 28); Top(body.rectTransform, 32, 112, -32, 132); body.textWrappingMode = TextWrappingModes.Normal;
                var close = ModalButton("", CloseModal, 32, 32);
                modalLanguage = () => { title.text = message.Ban ? (Russian ? "Вы забанены на этом сервере" : "You were banned from this server") : (Russian ? "Вас исключили с сервера" : "You were kicked from the server"); body.text = (Russian ? "Причина: " : "Reason: ") + ReasonText(message.Reason); close.GetComponentInChildren<TMP_Text>().text = Russian ? "Понятно" : "OK"; }; modalLanguage();
                EventSystem.current?.SetSelectedGameObject(close.gameObject);
            }
            catch (Exception ex) { Logger.LogWarning("Ignoring invalid moderation notice: " + ex.GetType().Name); }
        }

        private void ShowBanHistory()
        {
            if (!IsHost()) return;
            // Host only. The modal is rebuilt whole on language change, because modalLanguage
            // calls this method again.
            OpenModal(Russian ? "История банов" : "Ban history", 1080, 740);
            var scrollRoot = new GameObject("History", typeof(RectTransform), typeof(RectMask2D), typeof(ScrollRect), typeof(Image)).GetComponent<RectTransform>();
            scrollRoot.SetParent(modalPanel, false); Stretch(scrollRoot, 32, 108, 32, 114);
            scrollRoot.GetComponent<Image>().color = new Color(1, 1, 1, 0.02f);
            var body = new GameObject("Content", typeof(RectTransform)).GetComponent<RectTransform>(); body.SetParent(scrollRoot, false); body.anchorMin = new Vector2(0, 1); body.anchorMax = Vector2.one; body.pivot = new Vector2(0.5f, 1); body.anchoredPosition = Vector2.zero;
            var scroll = scrollRoot.GetComponent<ScrollRect>(); scroll.viewport = scrollRoot; scroll.content = body; scroll.horizontal = false; scroll.scrollSensitivity = 32;
            // Newest first: the list is reversed, so the latest ban sits at the top.
            var entries = banHistory.AsEnumerable().Reverse().ToArray();
            // Each entry takes a 114 px row; the content height is kept at one row or more so an
            // empty list still has room for the message.
            body.sizeDelta = new Vector2(0, Math.Max(1, entries.Length) * 114);
            int index = 0;
            foreach (var entry in entries)
            {
                float y = index++ * 114; var text = Label(body, "", 23); Top(text.rectTransform, 4, y, -210, 108); text.textWrappingMode = TextWrappingModes.Normal;
                // A date that does not parse, such as the empty date of placeholder entries, is
                // shown as a dash; otherwise the UTC round-trip string is shown in local time.
                Action refresh = () => { string when = DateTime.TryParse(entry.BannedUtc, out var parsed) ? parsed.ToLocalTime().ToString("g") : "—"; text.text = BrowserPolicy.Clean(entry.Name, 40) + " · " + entry.SteamId + "\n" + ReasonText(entry.Reason) + " · " + when + "\n" + (entry.Active ? (Russian ? "Бан действует" : "Banned") : (Russian ? "Бан снят" : "Unbanned")); }; refresh();
                // An unban button appears only for active entries and only when the history
                // loaded, since saving is refused otherwise.
                if (entry.Active && historyError == null) Top(MakeButton(body, Russian ? "Разбанить" : "Unban", () => ShowUnban(entry)).transform as RectTransform, -196, y + 24, -4, 54, true);
            }
            // The same slot shows either the read-error message or the empty-history message.
            if (entries.Length == 0 || historyError != null) Top(Label(body, historyError != null ? (Russian ? "Ошибка чтения истории банов." : "Could not read ban history.") : (Russian ? "Банов пока нет." : "No bans yet."), 26).rectTransform, 4, 0, -4, 80);
            var closeButton = ModalButton(Russian ? "Закрыть" : "Close", CloseModal, 32, 32); modalLanguage = () => ShowBanHistory(); EventSystem.current?.SetSelectedGameObject(closeButton.gameObject);
        }

        private void ShowUnban(BanEntry entry)
        {
            if (!IsHost()) return;
            OpenModal(Russian ? "Снять бан?" : "Remove ban?", 900, 340); var name = Label(modalPanel, BrowserPolicy.Clean(entry.Name, 48) + "\n" + entry.SteamId, 28); Top(name.rectTransform, 32, 112, -32, 100);
            // Deactivates every active entry for this id at once, rolls all of them back if saving
            // fails, then removes the id from the config list and from any pending kick before
            // returning to the history view.
            ModalButton(Russian ? "Разбанить" : "Unban", () => { if (!IsHost()) { CloseModal(); return; } var active = banHistory.Where(x => x.SteamId == entry.SteamId && x.Active).ToArray(); foreach (var item in active) { item.Active = false; item.UnbannedUtc = DateTime.UtcNow.ToString("o"); } if (!SaveBanHistory()) { foreach (var item in active) { item.Active = true; item.UnbannedUtc = null; } name.text = Russian ? "Не удалось сохранить изменения." : "Could not save changes."; return; } banned.Value = string.Join(",", banned.Value.Split(',').Where(x => x != entry.SteamId)); ulong id; if (ulong.TryParse(entry.SteamId, out id)) queuedKicks.Remove(id); ShowBanHistory(); }, 32, 470);
            // Cancel goes back to the history view instead of closing, so the user returns to the
            // list.
            ModalButton(Russian ? "Отмена" : "Cancel", ShowBanHistory, 470, 32); modalLanguage = () => ShowUnban(entry);
        }

        /// <summary>
        /// Matches "Namespace-Name-major.minor.patch": group 1 is the namespace, 2 the name, 3 the
        /// version; a null package is treated as empty and fails.
        /// </summary>
        private static Match PackageParts(string package) { return Regex.Match(package ?? "", "^([A-Za-z0-9_]+)-([A-Za-z0-9_]+)-(\\d+\\.\\d+\\.\\d+)$"); }

        public static string ModPage(string package)
        {
            // Returns null for any string not in that exact form, so no page is built from
            // unchecked text.
            var match = PackageParts(package); if (!match.Success) return null;
            return "https://thunderstore.io/c/how-to-fish/p/" + match.Groups[1].Value + "/" + match.Groups[2].Value + "/v/" + match.Groups[3].Value + "/";
        }

        /// <summary>
        /// Shown when a join is stopped by CheckMods; it lists what the host runs compared with the
        /// local setup.
        /// </summary>
        private void ShowMods(CSteamID lobby, ServerMods remote, ServerMods local)
        {
            OpenModal(Russian ? "Моды сервера" : "Server mods", 1080, 800);
            var help = Label(modalPanel, Russian ? "Нажмите на название, чтобы открыть нужную версию на Thunderstore." : "Click a name to open the required version on Thunderstore.", 24);
            Top(help.rectTransform, 32, 90, -32, 68); help.textWrappingMode = TextWrappingModes.Normal;
            var listRoot = new GameObject("ModsList", typeof(RectTransform), typeof(RectMask2D), typeof(ScrollRect), typeof(Image)).GetComponent<RectTransform>();
            listRoot.SetParent(modalPanel, false); Stretch(listRoot, 32, 170, 32, 178);
            listRoot.GetComponent<Image>().color = new Color(1, 1, 1, 0.02f);
            var body = new GameObject("Content", typeof(RectTransform)).GetComponent<RectTransform>(); body.SetParent(listRoot, false); body.anchorMin = new Vector2(0, 1); body.anchorMax = Vector2.one; body.pivot = new Vector2(0.5f, 1); body.anchoredPosition = Vector2.zero;
            var scroll = listRoot.GetComponent<ScrollRect>(); scroll.viewport = listRoot; scroll.content = body; scroll.horizontal = false; scroll.scrollSensitivity = 36;
            int index = 0;
            // Adds one 104 px row per well-formed package: an icon loading in the background, a
            // name button opening the package page, and a namespace · version · state line.
            // Malformed strings are skipped without taking a row.
            Action<string, string> addPackage = (package, state) =>
            {
                var match = PackageParts(package); if (!match.Success) return;
                float y = index++ * 104;
                var icon = new GameObject("Icon", typeof(RectTransform), typeof(RawImage)).GetComponent<RawImage>();
                icon.transform.SetParent(body, false); Top(icon.rectTransform, 4, y + 10, 78, 78); icon.raycastTarget = false; icon.color = new Color(1, 1, 1, 0.15f);
                var letter = Label(icon.transform, "…", 28); Stretch(letter.rectTransform, 0, 0, 0, 0); letter.alignment = TextAlignmentOptions.Center;
                StartCoroutine(LoadModIcon(package, icon, letter));
                string url = ModPage(package);
                var name = MakeButton(body, match.Groups[2].Value.Replace('_', ' ') + "  ↗", () => Application.OpenURL(url)); Top(name.transform as RectTransform, 98, y + 5, -12, 49);
                name.GetComponentInChildren<TMP_Text>().alignment = TextAlignmentOptions.Left;
                var detail = Label(body, match.Groups[1].Value + " · " + match.Groups[3].Value + " · " + state, 22); Top(detail.rectTransform, 108, y + 58, -12, 36); detail.overflowMode = TextOverflowModes.Ellipsis;
            };
            // Host packages are marked installed when the exact same Name-version string exists
            // locally, so a different local version counts as required.
            foreach (string package in remote.Packages) addPackage(package, local.Packages.Contains(package) ? (Russian ? "✓ установлено" : "✓ installed") : (Russian ? "+ нужно установить" : "+ required"));
            // Local packages that the host does not list are shown as extras to remove.
            foreach (string package in local.Packages.Except(remote.Packages)) addPackage(package, Russian ? "Лишний мод у вас — уберите из профиля" : "Extra local mod — remove from your profile");
            // Host plugins that were not found in the mod manifest are shown by name only, with no
            // link or icon.
            foreach (string name in remote.Local)
            {
                var text = Label(body, BrowserPolicy.Clean(name, 100) + "\n" + (Russian ? "Локальный мод — не найден на Thunderstore. Запросите у хоста." : "Local mod — not found on Thunderstore. Ask the host."), 23);
                Top(text.rectTransform, 4, index++ * 104, -12, 96); text.textWrappingMode = TextWrappingModes.Normal;
            }
            // index counts every row drawn, so zero means neither list produced a valid entry.
            if (index == 0) Top(Label(body, Russian ? "Список модов недоступен." : "Mod list unavailable.", 26).rectTransform, 4, 0, -12, 80);
            body.sizeDelta = new Vector2(0, Math.Max(1, index) * 104);
            var instructions = Label(modalPanel, Russian ? "Создайте профиль в r2modman / Thunderstore Mod Manager, установите указанные версии и перезапустите игру." : "Create a profile in r2modman / Thunderstore Mod Manager, install these versions and restart the game.", 24);
            Bottom(instructions.rectTransform, 32, 104, 32, 64); instructions.textWrappingMode = TextWrappingModes.Normal;
            ModalButton(Russian ? "Закрыть" : "Close", CloseModal, 32, 32);
            modalLanguage = () => ShowMods(lobby, remote, local);
        }

        private IEnumerator LoadModIcon(string package, RawImage target, TMP_Text placeholder)
        {
            Texture2D cached;
            // The icon is downloaded only when it is not cached yet; the request gives up after 8
            // seconds, and on failure the "…" placeholder stays.
            if (!modIcons.TryGetValue(package, out cached))
            {
                using (var request = UnityWebRequestTexture.GetTexture("https://gcdn.thunderstore.io/live/repository/icons/" + package + ".png", true))
                {
                    request.timeout = 8;
                    yield return request.SendWebRequest();
                    if (request.result != UnityWebRequest.Result.Success) yield break;
                    var downloaded = DownloadHandlerTexture.GetContent(request);
                    // Another coroutine may have cached the same icon during the download; then
                    // this copy is destroyed and the cached one is used.
                    if (modIcons.TryGetValue(package, out cached)) Destroy(downloaded); else modIcons[package] = cached = downloaded;
                }
            }
            // The modal may have closed during the download, so the target is checked before it is
            // used.
            if (target)
            {
                target.texture = cached; target.color = Color.white; if (placeholder) Destroy(placeholder.gameObject);
            }
        }

        private void ReleaseModIcons()
        {
            // Coroutines stop first so no download can add a texture after the cache has been
            // cleared.
            StopAllCoroutines();
            foreach (var icon in modIcons.Values) if (icon) Destroy(icon);
            modIcons.Clear();
        }

        // Runtime reflection keeps this source compatible with the current ButtonManager private fields.
        private static T Field<T>(object source, string name) where T : class
        {
            // Returns null when the field is missing or holds a different type; BuildMenu checks
            // the result before use.
            var field = typeof(ButtonManager).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
            return field == null ? null : field.GetValue(source) as T;
        }

        private void UpdateMenu()
        {
            // Building is retried every 0.5 s until the join screen exists; after an exception it
            // is not tried again.
            if (!joinRoot && !uiFailed && Time.unscaledTime >= nextUi)
            {
                nextUi = Time.unscaledTime + 0.5f;
                try { BuildMenu(); }
                catch (Exception ex) { uiFailed = true; Logger.LogError("Could not integrate lobby browser: " + ex); }
            }
            // The next three steps run every frame, even when the browser was not built.
            GuardInputFocus();
            SyncHosting();
            UpdatePlayers();
            if (!browser) return;

            // The browser counts as visible only in the main menu, on the join screen, and outside
            // any session.
            bool visible = joinRoot.gameObject.activeInHierarchy && MainMenuManager.IsInMenu && !InSession;
            // Auto-refresh happens only on the change from hidden to visible, with the servers tab
            // selected and nothing in progress.
            if (visible && !wasVisible && serversSelected && !searching && !joining) Refresh();
            wasVisible = visible;
            UpdateLanguage();
            if (!visible) return;

            bool busy = searching || joining;
            if (shownStatus != status) { statusText.text = Localize(status); shownStatus = status; }
            refreshButton.interactable = !busy;
            versionButton.interactable = !busy;
            searchInput.interactable = !joining;
            // Join buttons are changed only when busy flips, and each keeps its
            // JoinableRow.Allowed result, so an incompatible lobby stays disabled after a search
            // ends.
            if (shownBusy != busy)
            {
                shownBusy = busy;
                listDirty = true;
                foreach (Button button in connectButtons) if (button) button.interactable = !busy && button.GetComponent<JoinableRow>().Allowed;
            }
            if (listDirty)
            {
                listDirty = false;
                RenderLobbies();
            }
        }

        private void SyncHosting()
        {
            // Updated every frame so the capacity label follows language changes as well as
            // clicks.
            if (capacityText) capacityText.text = (Russian ? "Мест: " : "Slots: ") + capacity.Value;
            if (!createWindow || !hostingManager || !createPublicMode) return;
            bool open = createWindow.activeInHierarchy;
            // When the create window opens with publishing on, public mode is requested up to
            // three times until the native public marker becomes active.
            if (open && !createWasOpen && publish.Value)
                for (int attempt = 0; attempt < 3 && !createPublicMode.activeSelf; attempt++) hostingManager.ChangeMultiplayerMode(true);
            // If the host switches a public create window to private while it is open, publishing
            // is turned off, so a private session cannot stay opted in.
            if (open && createWasOpen && modeWasPublic && !createPublicMode.activeSelf && publish.Value)
            {
                publish.Value = false;
                SetPublishLabel();
            }
            createWasOpen = open;
            modeWasPublic = createPublicMode.activeSelf;
        }

        private void BuildMenu()
        {
            ButtonManager manager = FindAnyObjectByType<ButtonManager>();
            if (!manager) return;
            hostingManager = manager;
            // Both templates come from private fields; if either is missing the build ends here
            // and UpdateMenu tries again.
            inputTemplate = Field<TMP_InputField>(manager, "_lobbyIdInputField");
            buttonTemplate = Field<Button>(manager, "_joinByIDButton");
            if (!inputTemplate || !buttonTemplate) return;

            // Fixed hierarchy: the ID field's grandparent is the native layout, its parent the
            // panel background, and the background's parent the join screen root.
            originalLayout = inputTemplate.transform.parent.parent as RectTransform;
            background = originalLayout.parent as RectTransform;
            joinRoot = background.parent as RectTransform;
            textTemplate = buttonTemplate.GetComponentInChildren<TMP_Text>(true);

            staging = new GameObject("LobbyBrowserTemplates", typeof(RectTransform)).GetComponent<RectTransform>();
            staging.SetParent(joinRoot, false);
            staging.gameObject.SetActive(false);
            // Templates are cloned into the inactive staging object and their listeners replaced,
            // so clicks on clones never trigger the game's join-by-ID action.
            buttonTemplate = Instantiate(buttonTemplate, staging);
            buttonTemplate.onClick = new Button.ButtonClickedEvent();
            // Localization components are removed so the game's localization does not overwrite
            // text set by this plugin.
            StripLocalization(buttonTemplate.gameObject);
            buttonTemplate.enabled = true;
            buttonTemplate.interactable = true;
            inputTemplate = Instantiate(inputTemplate, staging);
            StripLocalization(inputTemplate.gameObject);
            inputTemplate.onValueChanged = new TMP_InputField.OnChangeEvent();
            inputTemplate.onEndEdit = new TMP_InputField.SubmitEvent();
            inputTemplate.onSubmit = new TMP_InputField.SubmitEvent();
            inputTemplate.onSelect = new TMP_InputField.SelectionEvent();
            inputTemplate.onDeselect = new TMP_InputField.SelectionEvent();
            // Drops the numeric-ID validation of the native field so search and server names
            // accept any text, up to 80 characters.
            inputTemplate.contentType = TMP_InputField.ContentType.Standard;
            inputTemplate.characterValidation = TMP_InputField.CharacterValidation.None;
            inputTemplate.characterLimit = 80;
            inputTemplate.SetTextWithoutNotify("");
            textTemplate = Instantiate(textTemplate, staging);
            StripLocalization(textTemplate.gameObject);

            // Existing title is inside the native layout. Move it to our background and reuse it.
            var title = originalLayout.Find("JoinTitle") as RectTransform;
            if (title)
            {
                title.SetParent(background, false);
                Top(title, 30, 14, -30, 62);
            }
            // Join by ID and friends keep their native layout below our tabs.
            Stretch(originalLayout, 30, 176, 30, 30);

            // Tabs sit at y=94 under the title: the servers tab is 400 px wide from the left edge,
            // and the ID tab stretches from x=460 to 30 px from the right.
            serversTab = MakeButton(background, "Открытые лобби", () => SelectTab(true));
            Top(serversTab.transform as RectTransform, 30, 94, 400, 56);
            directTab = MakeButton(background, "По ID / друзья", () => SelectTab(false));
            Top(directTab.transform as RectTransform, 460, 94, -30, 56);

            browser = new GameObject("LobbyBrowser", typeof(RectTransform)).GetComponent<RectTransform>();
            browser.SetParent(background, false);
            Stretch(browser, 30, 178, 30, 28);

            searchInput = Instantiate(inputTemplate, browser);
            searchInput.name = "Search";
            // Stretches from the left edge to 226 px from the right, leaving room for the 210 px
            // refresh button.
            Top(searchInput.transform as RectTransform, 0, 0, -226, 54);
            searchInput.gameObject.SetActive(true);
            searchInput.textComponent.fontSize = 26;
            // Typing only changes the filter and marks the list dirty; no new Steam search is
            // made.
            searchInput.onValueChanged.AddListener(delegate(string value) { query = value; listDirty = true; });
            var searchText = Label(searchInput.transform, "Поиск лобби", 24);
            Stretch(searchText.rectTransform, 14, 0, 14, 0);
            searchText.color = new Color(1, 1, 1, 0.65f);
            searchInput.placeholder = searchText;

            refreshButton = MakeButton(browser, "Обновить", Refresh);
            Top(refreshButton.transform as RectTransform, -210, 0, 0, 54, true);
            // Toggling the version filter starts a new search at once, because the filter is
            // applied on the Steam side.
            versionButton = MakeButton(browser, "", delegate { compatibleOnly.Value = !compatibleOnly.Value; SetVersionLabel(); Refresh(); });
            Top(versionButton.transform as RectTransform, 0, 72, 370, 44);
            versionLabel = versionButton.GetComponentInChildren<TMP_Text>();
            versionLabel.fontSize = 25;
            SetVersionLabel();
            var scope = Label(browser, "Steam  ·  Весь мир  ·  " + Application.version, 23);
            Top(scope.rectTransform, 390, 72, 0, 44, true);
            scope.alignment = TextAlignmentOptions.Right;
            scope.color = new Color(1, 1, 1, 0.75f);
            statusText = Label(browser, status, 23);
            Top(statusText.rectTransform, 0, 130, 0, 58, true);
            statusText.alignment = TextAlignmentOptions.TopLeft;

            var scrollArea = new GameObject("LobbyList", typeof(RectTransform), typeof(RectMask2D), typeof(ScrollRect)).GetComponent<RectTransform>();
            scrollArea.SetParent(browser, false);
            // The list fills the browser below the 204 px header (search, filter row, status).
            Stretch(scrollArea, 0, 204, 0, 0);
            scrollArea.gameObject.AddComponent<Image>().color = new Color(1, 1, 1, 0.015f);
            content = new GameObject("Content", typeof(RectTransform)).GetComponent<RectTransform>();
            content.SetParent(scrollArea, false);
            content.anchorMin = new Vector2(0, 1);
            content.anchorMax = Vector2.one;
            content.pivot = new Vector2(0.5f, 1);
            content.sizeDelta = Vector2.zero;
            content.anchoredPosition = Vector2.zero;
            ScrollRect scroll = scrollArea.GetComponent<ScrollRect>();
            scroll.viewport = scrollArea;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.vertical = true;
            // Clamped movement, with content height set by RenderLobbies to the row count times
            // 112.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 35;
            emptyTitle = Label(scrollArea, "Лобби не найдены", 32);
            Stretch(emptyTitle.rectTransform, 20, 0, 20, 0);
            emptyTitle.alignment = TextAlignmentOptions.Center;

            Button createButton = Field<Button>(manager, "_createServerButton");
            // Without the create button the hosting options are not built, and SyncHosting then
            // returns early because createWindow stays null.
            createPublicMode = Field<GameObject>(manager, "_createPublicText");
            if (createButton)
            {
                createWindow = createButton.transform.parent.parent.gameObject;
                // Children whose names start with "Space" are hidden, leaving room for the options
                // row inserted at the create button's index.
                foreach (Transform child in createButton.transform.parent)
                    if (child.name.StartsWith("Space", StringComparison.OrdinalIgnoreCase)) child.gameObject.SetActive(false);
                var options = new GameObject("LobbyOptions", typeof(RectTransform), typeof(LayoutElement));
                var panel = options.GetComponent<RectTransform>(); panel.SetParent(createButton.transform.parent, false); panel.SetSiblingIndex(createButton.transform.GetSiblingIndex());
                LayoutElement layout = options.GetComponent<LayoutElement>(); layout.preferredWidth = 860; layout.preferredHeight = 54; layout.minHeight = 54; panel.sizeDelta = new Vector2(860, 54);
                // Parent first, then size: SetParent can reset local size from the source prefab.
                serverNameInput = Instantiate(inputTemplate, panel);
                serverNameInput.name = "ServerName";
                Top(serverNameInput.transform as RectTransform, 0, 0, -500, 54);
                serverNameInput.characterLimit = 64;
                serverNameInput.SetTextWithoutNotify(serverName.Value);
                serverNameInput.textComponent.fontSize = 26;
                var placeholder = Label(serverNameInput.transform, "Название сервера", 25);
                Stretch(placeholder.rectTransform, 14, 0, 14, 0);
                placeholder.color = new Color(1, 1, 1, 0.65f);
                serverNameInput.placeholder = placeholder;
                // Each edit is saved to config at once; TryPublish reads it later when hosting.
                serverNameInput.onValueChanged.AddListener(delegate(string value) { serverName.Value = value; });
                serverNameInput.gameObject.SetActive(true);
                publishButton = MakeButton(panel, "", delegate
                {
                    publish.Value = !publish.Value;
                    if (publish.Value)
                        for (int attempt = 0; attempt < 3 && !createPublicMode.activeSelf; attempt++) manager.ChangeMultiplayerMode(true);
                    SetPublishLabel();
                });
                publishButton.name = "PublishLobby"; Top(publishButton.transform as RectTransform, -480, 0, -150, 54, true);
                Button capacityButton = MakeButton(panel, "", delegate { });
                capacityText = capacityButton.GetComponentInChildren<TMP_Text>(); Stretch(capacityText.rectTransform, 5, 0, 5, 0);
                capacityText.textWrappingMode = TextWrappingModes.NoWrap;
                Top(capacityButton.transform as RectTransform, -138, 0, 0, 54, true);
                capacityButton.onClick.AddListener(delegate
                {
                    // Cycles through 2 to 8: 5 becomes 6, and 8 wraps to 2.
                    capacity.Value = capacity.Value >= 8 ? 2 : capacity.Value + 1;
                    capacityButton.GetComponentInChildren<TMP_Text>().text = (Russian ? "Мест: " : "Slots: ") + capacity.Value;
                });
                capacityButton.GetComponentInChildren<TMP_Text>().text = (Russian ? "Мест: " : "Slots: ") + capacity.Value;
                publishLabel = publishButton.GetComponentInChildren<TMP_Text>();
                publishLabel.fontSize = 27;
                SetPublishLabel();
            }

            // Starts on the servers tab, which hides the native ID/friends layout.
            SelectTab(true);
            Logger.LogInfo("Native Join Game browser UI ready.");
        }

        private void SelectTab(bool servers)
        {
            serversSelected = servers;
            if (browser) browser.gameObject.SetActive(servers);
            if (originalLayout) originalLayout.gameObject.SetActive(!servers);
            // The active tab's button is disabled and shown in bold, so only the other tab can be
            // clicked.
            serversTab.interactable = !servers;
            directTab.interactable = servers;
            serversTab.GetComponentInChildren<TMP_Text>().fontStyle = servers ? FontStyles.Bold : FontStyles.Normal;
            directTab.GetComponentInChildren<TMP_Text>().fontStyle = servers ? FontStyles.Normal : FontStyles.Bold;
            listDirty = true;
        }

        private void SetVersionLabel()
        {
            versionLabel.text = (compatibleOnly.Value ? "✓  " : "○  ") + Localize("Только моя версия");
        }

        private void SetPublishLabel()
        {
            publishLabel.text = (publish.Value ? "✓  " : "○  ") + Localize("В списке серверов");
        }

        private void RenderLobbies()
        {
            if (!content) return;
            // Rows are deactivated right away because Destroy takes effect only at frame end, so
            // old and new rows would otherwise overlap in this frame.
            foreach (Transform child in content) { child.gameObject.SetActive(false); Destroy(child.gameObject); }
            connectButtons.Clear();
            int visible = 0;
            foreach (Lobby lobby in lobbies)
            {
                // Rows not matching the query are skipped before any UI is made, so visible counts
                // drawn rows only and sets their y positions.
                if (!BrowserPolicy.Matches(lobby.Name, lobby.Host, query)) continue;
                var row = new GameObject("Lobby", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
                row.SetParent(content, false);
                // Each row is 100 px high on a 112 px step, so the third row starts at y=224.
                Top(row, 0, visible * 112, 0, 100, true);
                var image = row.GetComponent<Image>();
                Image original = buttonTemplate.GetComponent<Image>();
                image.sprite = original.sprite; image.type = original.type;
                image.color = new Color(0.13f, 0.23f, 0.33f, 0.45f);
                // Only the generated default name, "Лобби " followed by the id, is localized;
                // host-chosen names are shown exactly as set.
                var name = Label(row, lobby.Name == "Лобби " + lobby.Id.m_SteamID ? Localize(lobby.Name) : lobby.Name, 29);
                Top(name.rectTransform, 20, 10, -220, 38);
                name.overflowMode = TextOverflowModes.Ellipsis;
                var host = Label(row, lobby.Host, 22);
                Top(host.rectTransform, 20, 52, -410, 36);
                host.overflowMode = TextOverflowModes.Ellipsis;
                host.color = new Color(1, 1, 1, 0.8f);
                var meta = Label(row, lobby.Players + "/" + lobby.Capacity + "  ·  " + (string.IsNullOrEmpty(lobby.Version) ? "?" : lobby.Version), 22);
                Top(meta.rectTransform, -400, 52, -220, 36, true);
                meta.alignment = TextAlignmentOptions.Right;
                meta.overflowMode = TextOverflowModes.Ellipsis;
                Button join = MakeButton(row, "Войти", delegate { RequestJoin(lobby); });
                Top(join.transform as RectTransform, -196, 23, -14, 54, true);
                join.GetComponentInChildren<TMP_Text>(true).fontSize = 28;
                // BrowserPolicy.CanJoin decides whether the join button is allowed; the result is
                // stored on the button for UpdateMenu.
                bool compatible = BrowserPolicy.CanJoin(Application.version, lobby.Version, lobby.Players, lobby.Capacity);
                join.gameObject.AddComponent<JoinableRow>().Allowed = compatible;
                join.interactable = compatible && !searching && !joining;
                connectButtons.Add(join);
                visible++;
            }
            content.sizeDelta = new Vector2(0, visible * 112);
            // The empty message is hidden during a search so it does not flash before results
            // arrive.
            emptyTitle.gameObject.SetActive(visible == 0 && !searching);
            emptyTitle.text = Localize("Лобби не найдены");
        }

        private static void StripLocalization(GameObject root)
        {
            foreach (MonoBehaviour behaviour in root.GetComponentsInChildren<MonoBehaviour>(true))
                if (behaviour && behaviour.GetType().FullName == "UnityEngine.Localization.Components.LocalizeStringEvent")
                {
                    behaviour.enabled = false;
                    Destroy(behaviour);
                }
        }

        private bool SteamReady()
        {
            // Requires this fixed app id and a logged-in user; the InvalidOperationException
            // thrown when the Steam API cannot be used reads as not ready.
            try { return SteamUtils.GetAppID().m_AppId == 4001890 && SteamUser.BLoggedOn(); }
            catch (InvalidOperationException) { return false; }
        }

        private void EnsureCallbacks()
        {
            if (searchResult == null) searchResult = Steamworks.CallResult<LobbyMatchList_t>.Create(OnSearch);
            if (dataUpdate == null) dataUpdate = Steamworks.Callback<LobbyDataUpdate_t>.Create(OnData);
            if (entered == null) entered = Steamworks.Callback<LobbyEnter_t>.Create(OnEntered);
        }

        /// <summary>
        /// In a session when a local player exists or the user is in any Steam lobby; both search
        /// and join are refused then.
        /// </summary>
        private bool InSession { get { return Player.LocalPlayer || SteamManager.CurrentLobbyID != CSteamID.Nil; } }

        private void Update()
        {
            UpdateMenu();
            UpdateModeration();
            // One deadline covers both operations: a stuck search or join is cancelled and the
            // user is asked to try again.
            if ((searching || joining) && Time.unscaledTime > deadline)
            {
                searching = false; joining = false; pendingJoin = 0; searchResult?.Cancel();
                status = "Steam не ответил вовремя. Повторите поиск.";
            }
            if (Time.unscaledTime >= nextPublish)
            {
                nextPublish = Time.unscaledTime + 1.0f;
                TryPublish();
            }
        }

        private void TryPublish()
        {
            // Runs only with Steam ready and a loaded server save; everything else is skipped when
            // not hosting.
            if (!SteamReady() || SaveManager.CurServerSave == null) return;
            try
            {
                CSteamID lobby = SteamManager.CurrentLobbyID;
                // Only the lobby owner publishes anything.
                if (lobby == CSteamID.Nil || SteamMatchmaking.GetLobbyOwner(lobby) != SteamUser.GetSteamID()) return;
                // Keeps the Steam member limit equal to the configured capacity even if the lobby
                // was created with another limit.
                if (SteamMatchmaking.GetLobbyMemberLimit(lobby) != capacity.Value) SteamMatchmaking.SetLobbyMemberLimit(lobby, capacity.Value);
                // Waits until the game has written its version into lobby data, so the mod list
                // and name are not published too early.
                if (SteamMatchmaking.GetLobbyData(lobby, "version") != Application.version) return;
                PublishMods(lobby);
                string customName = BrowserPolicy.Clean(serverName.Value, 64).Trim();
                if (customName.Length > 0 && SteamMatchmaking.GetLobbyData(lobby, "name") != customName) SteamMatchmaking.SetLobbyData(lobby, "name", customName);
                // Public listing needs the user's opt-in and a public server save, and happens
                // once per lobby id.
                if (!publish.Value || !SaveManager.CurServerSave.IsPublic || published == lobby.m_SteamID) return;
                if (SteamMatchmaking.SetLobbyType(lobby, ELobbyType.k_ELobbyTypePublic)) { published = lobby.m_SteamID; Logger.LogInfo("Own open session published to Steam lobby search (user opt-in)."); }
            }
            catch (Exception ex) { Logger.LogWarning("Could not publish lobby: " + ex.GetType().Name); }
        }

        private void Refresh()
        {
            // Ignored while a search, join or modal is in progress.
            if (searching || joining || ModalOpen) return;
            if (InSession) { status = "Сначала выйдите из текущей игры."; return; }
            if (!SteamReady()) { status = "Steam ещё не готов. Дождитесь подключения к Steam в меню."; return; }
            try
            {
                // The list is cleared before the request, so an earlier result set never mixes
                // with the new one.
                EnsureCallbacks(); lobbies.Clear(); listDirty = true;
                SteamMatchmaking.AddRequestLobbyListDistanceFilter(ELobbyDistanceFilter.k_ELobbyDistanceFilterWorldwide);
                SteamMatchmaking.AddRequestLobbyListResultCountFilter(100);
                // Steam filters: worldwide distance, at most 100 results, at least one free slot,
                // and the same version when that option is on.
                SteamMatchmaking.AddRequestLobbyListFilterSlotsAvailable(1);
                if (compatibleOnly.Value) SteamMatchmaking.AddRequestLobbyListStringFilter("version", Application.version, ELobbyComparison.k_ELobbyComparisonEqual);
                SteamAPICall_t call = SteamMatchmaking.RequestLobbyList();
                if (call == SteamAPICall_t.Invalid) { status = "Steam отклонил запрос поиска."; return; }
                // Searching gets 22 seconds before Update gives up.
                searching = true; deadline = Time.unscaledTime + 22; status = "Поиск лобби…"; searchResult.Set(call);
            }
            catch (Exception ex) { searching = false; status = "Не удалось начать поиск: " + ex.GetType().Name; Logger.LogWarning(status); }
        }

        private Lobby Read(CSteamID id)
        {
            CSteamID owner = SteamMatchmaking.GetLobbyOwner(id);
            // Lobby data and persona names come from other users, so both are passed through
            // BrowserPolicy.Clean with a length of 100.
            string custom = BrowserPolicy.Clean(SteamMatchmaking.GetLobbyData(id, "name"), 100);
            string host = BrowserPolicy.Clean(SteamFriends.GetFriendPersonaName(owner), 100);
            // A lobby without a custom name gets "Лобби " plus its id, which RenderLobbies
            // recognises for localizing.
            return new Lobby
            {
                Id = id,
                Name = string.IsNullOrWhiteSpace(custom) ? "Лобби " + id.m_SteamID : custom,
                Host = host,
                Version = BrowserPolicy.Clean(SteamMatchmaking.GetLobbyData(id, "version"), 30),
                Players = SteamMatchmaking.GetNumLobbyMembers(id),
                Capacity = SteamMatchmaking.GetLobbyMemberLimit(id)
            };
        }

        private void OnSearch(LobbyMatchList_t result, bool failure)
        {
            // A result arriving after the timeout already cleared searching is dropped.
            if (!searching) return;
            searching = false;
            if (failure) { status = "Ошибка связи со Steam. Попробуйте обновить список."; return; }
            try
            {
                // Lobbies are added only if their id is not already present.
                for (int i = 0; i < (int)result.m_nLobbiesMatching; i++) { Lobby entry = Read(SteamMatchmaking.GetLobbyByIndex(i)); if (lobbies.All(x => x.Id != entry.Id)) lobbies.Add(entry); }
                lobbies.Sort(delegate(Lobby a, Lobby b) { return b.Players.CompareTo(a.Players); });
                listDirty = true;
                // With no results the status is emptied so the centred "no lobbies" message is the
                // only feedback.
                status = lobbies.Count == 0 ? "" : "Найдено лобби: " + lobbies.Count;
                Logger.LogInfo("Steam lobby search completed: " + lobbies.Count + " result(s).");
            }
            catch (Exception ex) { status = "Ошибка чтения списка: " + ex.GetType().Name; Logger.LogWarning(status); }
        }

        private void RequestJoin(Lobby lobby)
        {
            // Joining is refused while anything else is in progress or while already in a session.
            if (searching || joining || InSession || ModalOpen) return;
            if (!BrowserPolicy.CanJoin(Application.version, lobby.Version, lobby.Players, lobby.Capacity))
            { status = "Версия отличается или нет свободного места."; return; }
            try
            {
                EnsureCallbacks();
                // The listed data may be stale, so fresh lobby data is requested and OnData
                // finishes the join; this step has 15 seconds.
                joining = true; pendingJoin = lobby.Id.m_SteamID; deadline = Time.unscaledTime + 15; status = "Проверяем, что лобби ещё доступно…";
                if (!SteamMatchmaking.RequestLobbyData(lobby.Id)) { joining = false; pendingJoin = 0; status = "Лобби больше не доступно."; }
            }
            catch (Exception ex) { joining = false; pendingJoin = 0; status = "Ошибка подключения: " + ex.GetType().Name; }
        }

        private void OnData(LobbyDataUpdate_t data)
        {
            // Acts only on the lobby-level update for the pending lobby; member updates carry a
            // different member id and are ignored.
            if (!joining || pendingJoin == 0 || data.m_ulSteamIDLobby != pendingJoin || data.m_ulSteamIDMember != data.m_ulSteamIDLobby) return;
            try
            {
                if (data.m_bSuccess == 0) { joining = false; pendingJoin = 0; status = "Лобби закрыто. Обновите список."; return; }
                Lobby refreshed = Read(new CSteamID(pendingJoin));
                // Rechecks version and free slots with fresh data, since the lobby may have filled
                // after the list was read.
                if (!BrowserPolicy.CanJoin(Application.version, refreshed.Version, refreshed.Players, refreshed.Capacity))
                { joining = false; pendingJoin = 0; status = "Лобби заполнено или версия игры не совпадает."; return; }
                // On a mod mismatch CheckMods has already cleared the join flags and opened the
                // mod list.
                if (!CheckMods(refreshed.Id)) return;
                // joining stays true so OnEntered can report Steam's answer; the handover to the
                // game's join gets 25 seconds.
                pendingJoin = 0; deadline = Time.unscaledTime + 25; status = "Подключаемся через штатное меню игры…";
                SteamManager.JoinLobby(refreshed.Id.m_SteamID);
            }
            catch (Exception ex) { joining = false; pendingJoin = 0; status = "Ошибка подключения: " + ex.GetType().Name; }
        }

        private void OnEntered(LobbyEnter_t data)
        {
            // Entries not started by this browser are ignored.
            if (!joining) return;
            joining = false;
            // Response 1 is Steam's success code; any other value is shown as a number in the
            // denial message.
            if (data.m_EChatRoomEnterResponse == 1) status = "Лобби принято Steam; подключение продолжает игра.";
            else status = "Steam отказал во входе (код " + data.m_EChatRoomEnterResponse + "). Обновите список.";
        }

        private void OnDestroy()
        {
            // The search is cancelled before disposal so a late result cannot reach a destroyed
            // plugin.
            searchResult?.Cancel();
            searchResult?.Dispose(); dataUpdate?.Dispose(); entered?.Dispose();
            ReleaseModIcons();
            CloseModal();
            moderationChat?.Dispose();
            CleanupMenu();
            // Removes the pause-input and capacity patches, restoring the game's own behaviour.
            harmony?.UnpatchSelf();
            if (playersPanel) Destroy(playersPanel.gameObject);
        }

        private TMP_Text Label(Transform parent, string value, float size)
        {
            // Copies the stripped native text so labels share the game's font and material; the
            // settings below reset whatever the template carried.
            TMP_Text text = Instantiate(textTemplate, parent);
            text.name = "Label";
            text.gameObject.SetActive(true);
            text.text = value;
            // Rich text is off because labels show player names and lobby data.
            text.richText = false;
            text.fontSize = size;
            text.enableAutoSizing = false;
            text.fontStyle = FontStyles.Normal;
            text.alignment = TextAlignmentOptions.Left;
            text.color = Color.white;
            text.raycastTarget = false;
            text.margin = Vector4.zero;
            return text;
        }

        private Button MakeButton(Transform parent, string caption, UnityEngine.Events.UnityAction action)
        {
            // Cloned under staging, wired, and only then moved to its parent with local layout
            // kept.
            Button button = Instantiate(buttonTemplate, staging);
            button.name = "BrowserButton";
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(action);
            button.enabled = true;
            button.interactable = true;
            button.transform.SetParent(parent, false);
            TMP_Text text = button.GetComponentInChildren<TMP_Text>(true);
            // Captions go through Localize, so Russian source captions appear in English when
            // needed.
            text.text = Localize(caption);
            text.richText = false;
            text.fontSize = 29;
            // Auto-size lets longer English captions shrink from 29 down to 20 points.
            text.enableAutoSizing = true;
            text.fontSizeMin = 20;
            text.fontSizeMax = 29;
            button.gameObject.SetActive(true);
            return button;
        }

        /// <summary>
        /// The four values are insets from each edge; all zeros fills the parent.
        /// </summary>
        private static void Stretch(RectTransform r, float left, float top, float right, float bottom)
        {
            r.anchorMin = Vector2.zero;
            r.anchorMax = Vector2.one;
            r.pivot = new Vector2(0.5f, 0.5f);
            r.offsetMin = new Vector2(left, bottom);
            r.offsetMax = new Vector2(-right, -top);
            r.localScale = Vector3.one;
        }

        /// <summary>
        /// Lays out a row of fixed height at top offset from the parent's top. A positive end is a
        /// width (30, 94, 400 spans x 30 to 430); zero or negative end is an inset from the right;
        /// a negative left with rightAnchored measures from the right edge, so -210 to 0 is a 210
        /// px block on the right.
        /// </summary>
        private static void Top(RectTransform r, float left, float top, float end, float height, bool rightAnchored = false)
        {
            r.pivot = new Vector2(0, 1);
            r.anchorMin = new Vector2(left < 0 && rightAnchored ? 1 : 0, 1);
            r.anchorMax = new Vector2(end <= 0 ? 1 : 0, 1);
            r.offsetMin = new Vector2(left, -top - height);
            r.offsetMax = new Vector2(end > 0 ? (left + end) : end, -top);
            r.localScale = Vector3.one;
        }

        /// <summary>
        /// Spans the parent's width minus the left and right insets, height px tall and bottom px
        /// above the bottom edge.
        /// </summary>
        private static void Bottom(RectTransform r, float left, float bottom, float right, float height)
        {
            r.anchorMin = new Vector2(0, 0);
            r.anchorMax = new Vector2(1, 0);
            r.pivot = new Vector2(0.5f, 0);
            r.offsetMin = new Vector2(left, bottom);
            r.offsetMax = new Vector2(-right, bottom + height);
            r.localScale = Vector3.one;
        }

        private void CleanupMenu()
        {
            // Only the objects this plugin created are destroyed; the native layout and the moved
            // title stay as they are.
            if (publishButton) Destroy(publishButton.gameObject);
            if (browser) Destroy(browser.gameObject);
            if (serversTab) Destroy(serversTab.gameObject);
            if (directTab) Destroy(directTab.gameObject);
            if (staging) Destroy(staging.gameObject);
        }

        /// <summary>
        /// A destroyed modal counts as closed because Unity objects convert to false once
        /// destroyed.
        /// </summary>
        private bool ModalOpen { get { return modalRoot; } }

        /// <summary>
        /// Used as a Harmony prefix: returning false skips the game's pause input handling while a
        /// modal is open.
        /// </summary>
        private static bool AllowPauseInput() { return !active || !active.ModalOpen; }

        private RectTransform OpenModal(string title, float width = 900, float height = 480)
        {
            // Only one modal exists at a time; opening a new one first closes the old one and
            // restores its canvases.
            CloseModal();
            modalRoot = new GameObject("LobbyBrowserModal", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            modalRoot.transform.SetParent(transform, false);
            var canvas = modalRoot.GetComponent<Canvas>();
            // A screen-space overlay with a very high sorting order draws above the game's UI.
            canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 32000;
            canvas.additionalShaderChannels = AdditionalCanvasShaderChannels.TexCoord1 | AdditionalCanvasShaderChannels.Normal | AdditionalCanvasShaderChannels.Tangent;
            var scaler = modalRoot.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;
            // A full-screen dimmed image catches clicks outside the panel.
            var blocker = new GameObject("InputBlocker", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
            blocker.SetParent(modalRoot.transform, false); Stretch(blocker, 0, 0, 0, 0);
            blocker.GetComponent<Image>().color = new Color(0, 0, 0, 0.48f);
            blocker.GetComponent<Image>().raycastTarget = true;
            modalPanel = new GameObject("Panel", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
            modalPanel.SetParent(blocker, false);
            modalPanel.anchorMin = modalPanel.anchorMax = modalPanel.pivot = new Vector2(0.5f, 0.5f);
            modalPanel.sizeDelta = new Vector2(width, height); modalPanel.anchoredPosition = Vector2.zero;
            // The panel copies the join screen background's look, so OpenModal must only run after
            // BuildMenu found background.
            var panelImage = modalPanel.GetComponent<Image>(); var sourceImage = background.GetComponent<Image>();
            panelImage.material = sourceImage.material; panelImage.sprite = sourceImage.sprite; panelImage.type = sourceImage.type; panelImage.color = sourceImage.color;
            var outline = background.Find("Outline");
            if (outline) { var copy = Instantiate(outline.gameObject, modalPanel).GetComponent<RectTransform>(); Stretch(copy, 0, 0, 0, 0); foreach (var item in copy.GetComponentsInChildren<Graphic>(true)) item.raycastTarget = false; }
            var label = Label(modalPanel, title, 36); Top(label.rectTransform, 32, 24, -32, 60); label.textWrappingMode = TextWrappingModes.Normal;
            // Stores the language for LateUpdate, which rebuilds text when it changes.
            modalRussian = Russian;
            if (EventSystem.current) EventSystem.current.SetSelectedGameObject(null);
            BlockNativeCanvases();
            return modalPanel;
        }

        private void BlockNativeCanvases()
        {
            // Every active raycaster outside the modal is disabled, so only modal elements get
            // pointer input.
            foreach (var ray in UnityEngine.Object.FindObjectsByType<GraphicRaycaster>(FindObjectsInactive.Exclude))
            {
                if (ray.transform.IsChildOf(modalRoot.transform)) continue;
                if (!blockedCanvases.ContainsKey(ray)) blockedCanvases[ray] = ray.enabled;
                ray.enabled = false;
            }
            // Explicit wrap-around navigation over the modal's interactable controls: with three
            // buttons, the first goes up to the third and down to the second.
            var buttons = modalRoot.GetComponentsInChildren<Selectable>().Where(x => x.IsInteractable()).ToArray();
            for (int i = 0; i < buttons.Length; i++)
            {
                var navigation = new Navigation { mode = Navigation.Mode.Explicit };
                navigation.selectOnUp = navigation.selectOnLeft = buttons[(i + buttons.Length - 1) % buttons.Length];
                navigation.selectOnDown = navigation.selectOnRight = buttons[(i + 1) % buttons.Length];
                buttons[i].navigation = navigation;
            }
        }

        private void CloseModal()
        {
            // Cleared first so no language rebuild can run after the modal is gone.
            modalLanguage = null;
            if (modalRoot) { modalRoot.SetActive(false); Destroy(modalRoot); }
            modalRoot = null; modalPanel = null;
            // Raycasters are restored to their recorded state; ones destroyed meanwhile are
            // skipped.
            foreach (var item in blockedCanvases) if (item.Key) item.Key.enabled = item.Value;
            blockedCanvases.Clear();
            if (EventSystem.current) EventSystem.current.SetSelectedGameObject(null);
            // In game, the cursor returns to what the pause or menu state needs.
            if (Player.LocalPlayer) PlayerCamera.ToggleMouse(PauseManager.IsPaused || MainMenuManager.IsInMenu);
        }

        private void LateUpdate()
        {
            if (!ModalOpen) return;
            // Runs every frame so canvases enabled after the modal opened are disabled too, with
            // the cursor kept visible.
            BlockNativeCanvases();
            PlayerCamera.ToggleMouse(true);
            var selected = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
            // Selection that moved outside the modal, for example from controller input, is
            // cleared.
            if (selected && !selected.transform.IsChildOf(modalRoot.transform)) EventSystem.current.SetSelectedGameObject(null);
            if (modalRussian != Russian) { modalRussian = Russian; modalLanguage?.Invoke(); }
        }

        /// <summary>
        /// Bottom-row button 58 px high and 28 px above the panel's bottom; insets (32, 470) give
        /// the left half and (470, 32) the right half of a 900 px panel.
        /// </summary>
        private Button ModalButton(string text, Action action, float left, float right)
        {
            var button = MakeButton(modalPanel, text, () => action());
            Bottom(button.transform as RectTransform, left, 28, right, 58);
            return button;
        }

        private void InitManagement()
        {
            active = this;
            // The accepted range of 2 to 8 matches the cycle of the capacity button.
            capacity = Config.Bind("Hosting", "Capacity", 8, new ConfigDescription("Maximum players including host.", new AcceptableValueRange<int>(2, 8)));
            banned = Config.Bind("Moderation", "BannedSteamIds", "", "Steam IDs banned by this host.");
            harmony = new Harmony("local.howtofish.lobbybrowser.management");
            // Patches the game's lobby creation so its player limit comes from the capacity
            // setting.
            harmony.Patch(AccessTools.Method(typeof(ConnectionManager), "CreateOnlineLobby"), prefix: new HarmonyMethod(typeof(LobbyBrowserPlugin), "HostCapacity"));
            harmony.Patch(AccessTools.Method(typeof(PauseManager), "PauseInput"), prefix: new HarmonyMethod(typeof(LobbyBrowserPlugin), "AllowPauseInput"));
            // Loading needs banned to be bound, so it comes after the config entries.
            LoadBanHistory();
        }

        private static void HostCapacity(ref int maxPlayers)
        {
            // Overwrites the maxPlayers argument before the game's method runs.
            if (active) maxPlayers = active.capacity.Value;
        }

        /// <summary>
        /// Saved _selectOnPointerEnter values of buttons changed while a text field has focus,
        /// restored on blur.
        /// </summary>
        private readonly Dictionary<UIButton, bool> hoverStates = new Dictionary<UIButton, bool>();

        private void GuardInputFocus()
        {
            // Only this plugin's search and server name fields count as editing.
            bool editing = (serverNameInput && serverNameInput.isFocused) || (searchInput && searchInput.isFocused);
            var field = AccessTools.Field(typeof(UIButton), "_selectOnPointerEnter");
            if (editing)
            {
                // Each button is recorded once while editing continues; buttons that appear later
                // are added on later frames.
                foreach (var button in UnityEngine.Object.FindObjectsByType<UIButton>(FindObjectsInactive.Exclude))
                    if (!hoverStates.ContainsKey(button))
                    {
                        hoverStates[button] = (bool)field.GetValue(button);
                        field.SetValue(button, false);
                    }
                // With this off, Escape keeps what was typed instead of restoring the earlier
                // text.
                if (serverNameInput) serverNameInput.restoreOriginalTextOnEscape = false;
                if (searchInput) searchInput.restoreOriginalTextOnEscape = false;
            }
            else
            {
                // Once no field is focused, every recorded button that still exists gets its saved
                // value back.
                foreach (var item in hoverStates)
                    if (item.Key) field.SetValue(item.Key, item.Value);
                hoverStates.Clear();
            }
        }

        private bool IsHost()
        {
            CSteamID id = SteamManager.CurrentLobbyID;
            // Host means Steam is ready, the user owns the current lobby and the game's server is
            // initialized.
            return id != CSteamID.Nil && SteamReady() && SteamMatchmaking.GetLobbyOwner(id) == SteamUser.GetSteamID() && Server.Instance && Server.Instance.IsServerInitialized;
        }

        private bool IsBanned(ulong id)
        {
            // Exact match against the comma-split list, so one id never matches part of another.
            return banned.Value.Split(',').Contains(id.ToString());
        }

        private RectTransform playersPanel;
        private GameObject pauseScreen;
        /// <summary>
        /// Player ids, host flag and language joined into one string; the panel is rebuilt only
        /// when it changes.
        /// </summary>
        private string playerSignature;
        private float nextPlayers;

        private void UpdatePlayers()
        {
            if (!buttonTemplate) return;
            // The panel is built once under the pause menu holder found through private
            // PauseManager fields.
            if (!playersPanel)
            {
                PauseManager pause = FindAnyObjectByType<PauseManager>();
                if (!pause) return;
                const BindingFlags F = BindingFlags.NonPublic | BindingFlags.Instance;
                var holder = typeof(PauseManager).GetField("_pauseHolder", F).GetValue(pause) as GameObject;
                pauseScreen = typeof(PauseManager).GetField("_mainScreen", F).GetValue(pause) as GameObject;
                playersPanel = new GameObject("LobbyPlayers", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
                playersPanel.SetParent(holder.transform, false);
                playersPanel.anchorMin = playersPanel.anchorMax = new Vector2(1, 1); playersPanel.pivot = new Vector2(1, 1); playersPanel.anchoredPosition = new Vector2(-40, -250);
                playersPanel.localScale = Vector3.one * 0.8f; playersPanel.sizeDelta = new Vector2(710, 760);
                var panelImage = playersPanel.GetComponent<Image>(); var sourceImage = background.GetComponent<Image>();
                panelImage.material = sourceImage.material; panelImage.sprite = sourceImage.sprite; panelImage.type = sourceImage.type; panelImage.color = sourceImage.color;
                var outline = new GameObject("Outline", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
                outline.SetParent(playersPanel, false); Stretch(outline, 0, 0, 0, 0);
                var source = background.Find("Outline").GetComponent<Image>();
                outline.GetComponent<Image>().material = source.material; outline.GetComponent<Image>().sprite = source.sprite;
                outline.GetComponent<Image>().type = source.type; outline.GetComponent<Image>().raycastTarget = false;
            }
            // Shown only on the main pause screen during play, not in the main menu.
            bool visible = PauseManager.IsPaused && !MainMenuManager.IsInMenu && pauseScreen && pauseScreen.activeInHierarchy;
            playersPanel.gameObject.SetActive(visible);
            // Ban enforcement and voice volume run every 0.5 s even while the panel is hidden.
            if (Time.unscaledTime < nextPlayers) return;
            nextPlayers = Time.unscaledTime + 0.5f;
            foreach (Player candidate in PlayerManager.Players.ToArray())
                if (candidate && candidate.SteamID != 0 && candidate != Player.LocalPlayer)
                {
                    // Banned players who are still present are kicked again without a new history
                    // entry, using their latest stored reason.
                    if (IsHost() && IsBanned(candidate.SteamID)) QueueModeration(candidate.SteamID, true, BanReason(candidate.SteamID), false);
                    ConfigEntry<float> bound;
                    if (!voiceLevels.TryGetValue(candidate.SteamID, out bound)) voiceLevels[candidate.SteamID] = bound = Config.Bind("Voice", candidate.SteamID.ToString(), 1.0f, new ConfigDescription("Local voice volume.", new AcceptableValueRange<float>(0, 1)));
                    // The voice AudioSource is read from a private field of each player's mouth
                    // component, and its volume is set from config.
                    var source = AccessTools.Field(typeof(PlayerMouth), "_voiceChatSource").GetValue(candidate.Mouth) as AudioSource;
                    if (source) source.volume = bound.Value;
                }
            if (!visible) return;
            // Height grows 80 px per player on a 96 px base, clamped to 180 to 820: four players
            // give 416.
            playersPanel.sizeDelta = new Vector2(710, Mathf.Clamp(96 + PlayerManager.Players.Count(p => p) * 80, 180, 820));
            string signature = string.Join(",", PlayerManager.Players.Where(p => p).Select(p => p.SteamID.ToString()).ToArray()) + ":" + IsHost() + ":" + Russian;
            if (signature == playerSignature) return;
            playerSignature = signature;
            // All rows except the outline are cleared before redrawing.
            foreach (Transform child in playersPanel) if (child.name != "Outline") { child.gameObject.SetActive(false); Destroy(child.gameObject); }
            Top(Label(playersPanel, Russian ? "Игроки" : "Players", 34).rectTransform, 24, 16, -220, 48);
            if (IsHost()) Top(MakeButton(playersPanel, Russian ? "Баны" : "Bans", ShowBanHistory).transform as RectTransform, -210, 18, -24, 44, true);
            int row = 0;
            foreach (Player candidate in PlayerManager.Players.ToArray())
            {
                if (!candidate) continue;
                ulong id = candidate.SteamID;
                bool local = candidate == Player.LocalPlayer;
                // Each player row is 80 px below the previous one, starting at y=76 under the
                // title.
                float y = 76 + row++ * 80;
                var name = Label(playersPanel, BrowserPolicy.Clean(candidate.SteamName, 35) + (local ? (Russian ? " (вы)" : " (you)") : ""), 25);
                Top(name.rectTransform, 24, y, 310, 38);
                name.overflowMode = TextOverflowModes.Ellipsis;
                // Local players get no controls, and a remote player gets them only once the 0.5 s
                // pass has bound a volume entry.
                if (!local && voiceLevels.ContainsKey(id))
                {
                    var bind = voiceLevels[id];
                    var volume = Label(playersPanel, "", 21);
                    Top(volume.rectTransform, 24, y + 37, 270, 30);
                    Action refresh = () => volume.text = (Russian ? "Голос: " : "Voice: ") + Mathf.RoundToInt(bind.Value * 100) + "%"; refresh();
                    // Volume steps by 0.1 and is clamped to 0 to 1; the label shows the rounded
                    // percentage.
                    Top(MakeButton(playersPanel, "−", () => { bind.Value = Mathf.Max(0, bind.Value - 0.1f); refresh(); }).transform as RectTransform, 300, y + 32, 48, 36);
                    Top(MakeButton(playersPanel, "+", () => { bind.Value = Mathf.Min(1, bind.Value + 0.1f); refresh(); }).transform as RectTransform, 360, y + 32, 48, 36);
                    // Kick and ban buttons appear only for the host and open a confirmation modal.
                    if (IsHost())
                    {
                        Top(MakeButton(playersPanel, Russian ? "Кик" : "Kick", () => ShowModeration(id, false)).transform as RectTransform, 430, y, 110, 48);
                        Top(MakeButton(playersPanel, Russian ? "Бан" : "Ban", () => ShowModeration(id, true)).transform as RectTransform, 560, y, 110, 48);
                    }
                }
            }
        }

        private static string Json<T>(T value)
        {
            // Uses the DataContractJsonSerializer from the framework, so no JSON library is
            // needed.
            using (var stream = new MemoryStream()) { new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value); return Encoding.UTF8.GetString(stream.ToArray()); }
        }

        private static T Parse<T>(string value)
        {
            // Throws on malformed JSON; callers either catch the exception or let it reach their
            // own handler.
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(value))) return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
        }

        private static string Digest(string path)
        {
            // SHA-256 of the file as lowercase hex without separators, used to compare plugins not
            // from the manifest across machines.
            using (var sha = SHA256.Create()) using (var file = File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
        }

        private ServerMods Inventory()
        {
            var result = new ServerMods();
            // The mod manifest sits in the folder above the BepInEx root.
            string mods = Path.Combine(Directory.GetParent(Paths.BepInExRootPath).FullName, "mods.yml");
            var packages = new List<string>();
            var prefixes = new List<string>();
            if (File.Exists(mods))
                // r2modmanPlus-managed pinned packages: name, major/minor/patch.
                foreach (string entry in Regex.Split(File.ReadAllText(mods), "(?m)^- manifestVersion:"))
                {
                    Match name = Regex.Match(entry, "(?m)^  name: ([A-Za-z0-9_]+-[A-Za-z0-9_]+)\\s*$");
                    if (!name.Success || Regex.IsMatch(entry, "(?m)^  enabled: false")) continue;
                    Match major = Regex.Match(entry, "(?m)^    major: (\\d+)");
                    Match minor = Regex.Match(entry, "(?m)^    minor: (\\d+)");
                    Match patch = Regex.Match(entry, "(?m)^    patch: (\\d+)");
                    if (!major.Success || !minor.Success || !patch.Success) continue;
                    // Every enabled package name is kept as a folder filter, including the one
                    // excluded from the package list just below.
                    prefixes.Add(name.Groups[1].Value);
                    // One fixed package name is left out of the compared list; it still counts as
                    // a folder filter.
                    if (name.Groups[1].Value != "EvleDor-Lobby_Browser")
                        packages.Add(name.Groups[1].Value + "-" + major.Groups[1] + "." + minor.Groups[1] + "." + patch.Groups[1]);
                }
            var local = new List<string>();
            var hashes = new List<string>();
            foreach (var plugin in Chainloader.PluginInfos.Values)
            {
                // This plugin itself is not part of the inventory.
                if (plugin.Metadata.GUID == Info.Metadata.GUID) continue;
                string path = plugin.Location;
                // A plugin whose path has a folder named after a manifest package counts as
                // managed; all others are listed with their hash.
                if (prefixes.Any(folder => path.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Contains(folder))) continue;
                local.Add(plugin.Metadata.Name + " " + plugin.Metadata.Version);
                hashes.Add(Digest(path));
            }
            // Packages are deduplicated and sorted so host and client lists compare regardless of
            // order.
            result.Packages = packages.Distinct().OrderBy(x => x).ToArray();
            result.Local = local.ToArray();
            result.LocalHashes = hashes.ToArray();
            return result;
        }

        private void PublishMods(CSteamID lobby)
        {
            // Publishing happens once per lobby.
            if (manifestLobby == lobby.m_SteamID) return;
            if (ownModsJson == null) { ownMods = ownMods ?? Inventory(); ownModsJson = Json(ownMods); }
            // Rounded-up chunk count of 1800 characters: 4000 characters give 3 chunks of 1800,
            // 1800 and 400; more than 24 chunks is refused.
            int parts = (ownModsJson.Length + 1800 - 1) / 1800;
            if (parts > 24) { Logger.LogWarning("Server mod list is too large to publish."); return; }
            for (int i = 0; i < parts; i++)
                if (!SteamMatchmaking.SetLobbyData(lobby, "lb_mods_" + i, ownModsJson.Substring(i * 1800, Math.Min(1800, ownModsJson.Length - i * 1800))))
                    return;
            // The count is written last, after every chunk has been stored.
            SteamMatchmaking.SetLobbyData(lobby, "lb_mods_count", parts.ToString());
            manifestLobby = lobby.m_SteamID;
        }

        private ServerMods ReadMods(CSteamID lobby)
        {
            int parts;
            // Returns null when there is no count or it lies outside 1 to 24; CheckMods then
            // allows the join.
            if (!int.TryParse(SteamMatchmaking.GetLobbyData(lobby, "lb_mods_count"), out parts) || parts < 1 || parts > 24) return null;
            var json = new StringBuilder();
            for (int i = 0; i < parts; i++) json.Append(SteamMatchmaking.GetLobbyData(lobby, "lb_mods_" + i));
            var remote = Parse<ServerMods>(json.ToString());
            // Arrays must exist, names and hashes must pair up, and each list holds at most 128
            // entries; otherwise the exception reaches OnData's handler as a connection error.
            if (remote.Packages == null || remote.Local == null || remote.LocalHashes == null ||
                remote.Local.Length != remote.LocalHashes.Length || remote.Packages.Length > 128 || remote.Local.Length > 128)
                throw new InvalidDataException("Invalid mod list");
            // Each package must have the Namespace-Name-x.y.z form before it is shown or linked.
            foreach (string package in remote.Packages) if (!Regex.IsMatch(package, "^[A-Za-z0-9_]+-[A-Za-z0-9_]+-\\d+\\.\\d+\\.\\d+$")) throw new InvalidDataException("Invalid package name");
            return remote;
        }

        private bool CheckMods(CSteamID lobby)
        {
            ServerMods remote = ReadMods(lobby);
            // Hosts that publish no mod list do not block the join.
            if (remote == null) return true;
            ServerMods local = ownMods ?? (ownMods = Inventory());
            // Join passes only when sorted package strings and sorted plugin hashes are equal;
            // plugin names and the order of entries do not matter.
            if (remote.Packages.OrderBy(x => x).SequenceEqual(local.Packages.OrderBy(x => x)) &&
                remote.LocalHashes.OrderBy(x => x).SequenceEqual(local.LocalHashes.OrderBy(x => x))) return true;
            // A mismatch ends the join attempt here and shows what differs.
            joining = false; pendingJoin = 0;
            ShowMods(lobby, remote, local);
            return false;
        }

        /// <summary>
        /// Values read for one lobby by Read; after the search ends, rows keep these values until
        /// the next search.
        /// </summary>
        private sealed class Lobby
        {
            public CSteamID Id;
            public string Name;
            public string Host;
            public string Version;
            public int Players;
            public int Capacity;
        }
    }
}
