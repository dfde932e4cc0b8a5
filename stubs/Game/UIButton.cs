// Stand-in for the game's UIButton (a button that selects itself when the pointer enters it) and
// the way the game builds its screens from labels, buttons and input fields.
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// GameUI builds each screen object with a RectTransform first. Buttons get an Image, a Button, a
/// UIButton and a child label named Text. Input fields get Text and Placeholder labels, and
/// canvases get a raycaster and a sorting order.
/// </summary>
public sealed class UIButton : MonoBehaviour
{
#pragma warning disable CS0414 // read and switched by reflection, as the game's own inspector value
    private bool _selectOnPointerEnter = true;
#pragma warning restore CS0414
}

internal static class GameUI
{
    public static GameObject Node(string name, Transform parent, params Type[] components)
    {
        var node = new GameObject(name, components.Prepend(typeof(RectTransform)).ToArray());
        node.transform.SetParent(parent, false);
        return node;
    }

    public static TMP_Text Label(Transform parent, string name, string text)
    {
        var label = Node(name, parent, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
        label.text = text;
        return label;
    }

    public static Button Button(Transform parent, string text, UnityAction action)
    {
        var button = Node(text, parent, typeof(Image), typeof(Button), typeof(UIButton)).GetComponent<Button>();
        Label(button.transform, "Text", text);
        button.onClick.AddListener(action);
        return button;
    }

    public static TMP_InputField Input(Transform parent, string name, string placeholder)
    {
        var field = Node(name, parent, typeof(Image), typeof(TMP_InputField)).GetComponent<TMP_InputField>();
        field.textComponent = Label(field.transform, "Text", "");
        field.placeholder = Label(field.transform, "Placeholder", placeholder);
        return field;
    }

    public static GameObject Canvas(string name, int order)
    {
        var canvas = new GameObject(name, typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
        canvas.GetComponent<Canvas>().sortingOrder = order;
        return canvas;
    }
}
