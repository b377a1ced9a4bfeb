/*
 * Stand-in for the UI library's Gui.Widgets.Input: the editable text field and the controller
 * holding its text. Typing (TextField.Type) sets the controller's text and reports it to the
 * field's change callback; submitting reports it to the submit callback.
 */
using Gui.Widgets.Framework;

namespace Gui.Widgets.Input;

/// <summary>The text of a field, readable and writable from code.</summary>
public class TextEditingController
{
    public string Text { get; set; }

    public TextEditingController(string initialText) { Text = initialText; }
}

/// <summary>A one-line text input bound to a controller.</summary>
public class TextField : Widget
{
    public TextEditingController Controller { get; }
    readonly Action<string> onSubmitted, onChanged;

    /// <summary>The unnamed arguments (2, 3 and 6) are always null in the callers; they are ignored.</summary>
    public TextField(TextEditingController controller, object arg2, object arg3,
        Action<string> onSubmitted, Action<string> onChanged, object arg6)
    {
        Controller = controller;
        this.onSubmitted = onSubmitted;
        this.onChanged = onChanged;
    }

    /// <summary>Replaces the text as typing would, then calls the change callback with it.</summary>
    public void Type(string text)
    {
        Controller.Text = text;
        onChanged?.Invoke(text);
    }

    /// <summary>Submits the field (Enter): calls the submit callback with the current text.</summary>
    public void Submit() => onSubmitted?.Invoke(Controller.Text);

    public override IReadOnlyList<string> Lines() => ["[field: " + Controller.Text + "]"];
}

/// <summary>The pointer shape over a region.</summary>
public enum MouseCursor { LinkSelect }
