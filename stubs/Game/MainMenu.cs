// Stand-in for the game's main menu: MainMenuManager (menu shown or not) and ButtonManager with its
// screens: the menu, the Join Game screen (Join by ID) and the create window (public or private).
// The screens are laid out open when the scene loads; opening the menu shows its first screen.
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class MainMenuManager : MonoBehaviour
{
    private static MainMenuManager instance;
    public static bool IsInMenu { get; private set; }

    private void Awake() { instance = this; IsInMenu = false; }

    /// <summary>Shows the menu on its first screen, or hides it for a session.</summary>
    public static void ToggleMenu(bool show)
    {
        IsInMenu = show;
        if (!instance) return;
        instance.gameObject.SetActive(show);
        if (show) instance.GetComponent<ButtonManager>().Show(0);
    }
}

public sealed class ButtonManager : MonoBehaviour
{
    private TMP_InputField _lobbyIdInputField;
    private Button _joinByIDButton;
    private Button _createServerButton;
    private GameObject _createPublicText;
    private bool isPublic;
    private GameObject[] screens;

    private void Awake()
    {
        var menu = GameUI.Node("Menu", transform);
        var join = GameUI.Node("JoinGame", transform);
        var create = GameUI.Node("CreateGame", transform);
        screens = new[] { menu, join, create };
        GameUI.Button(menu.transform, "Join Game", () => Show(1));
        GameUI.Button(menu.transform, "Create Game", () => Show(2));

        var background = GameUI.Node("Background", join.transform, typeof(Image));
        GameUI.Node("Outline", background.transform, typeof(Image));
        var layout = GameUI.Node("Layout", background.transform);
        GameUI.Label(layout.transform, "JoinTitle", "Multiplayer");
        var row = GameUI.Node("Row", layout.transform);
        _lobbyIdInputField = GameUI.Input(row.transform, "LobbyIdInput", "Lobby ID");
        _lobbyIdInputField.contentType = TMP_InputField.ContentType.IntegerNumber;
        _lobbyIdInputField.characterValidation = TMP_InputField.CharacterValidation.Integer;
        _lobbyIdInputField.characterLimit = 20;
        _joinByIDButton = GameUI.Button(row.transform, "Join", JoinById);
        GameUI.Button(join.transform, "Back", () => Show(0));

        var column = GameUI.Node("Column", create.transform);
        GameUI.Label(column.transform, "CreateTitle", "Create Game");
        GameUI.Button(column.transform, "Public", () => ChangeMultiplayerMode(true));
        GameUI.Button(column.transform, "Private", () => ChangeMultiplayerMode(false));
        _createPublicText = GameUI.Label(column.transform, "PublicText", "Public: friends can join").gameObject;
        GameUI.Node("Space1", column.transform);
        _createServerButton = GameUI.Button(column.transform, "Create", Create);
        GameUI.Node("Space2", column.transform);
        GameUI.Button(column.transform, "Back", () => Show(0));
        ChangeMultiplayerMode(false);
    }

    internal void Show(int screen) { for (int i = 0; i < screens.Length; i++) screens[i].SetActive(i == screen); }

    public void ChangeMultiplayerMode(bool isPublic)
    {
        this.isPublic = isPublic;
        _createPublicText.SetActive(isPublic);
    }

    private void JoinById() { if (ulong.TryParse(_lobbyIdInputField.text, out ulong id)) SteamManager.JoinLobby(id); }

    /// <summary>A new save in the chosen mode, hosted with the game's own player count.</summary>
    private void Create()
    {
        SaveManager.CurServerSave = new ServerSave { IsPublic = isPublic };
        ConnectionManager.Instance.CreateOnlineLobby(4);
    }
}
