/*
 * Holds mutable font settings for bindings through INotifyPropertyChanged. Each setter raises
 * PropertyChanged only when the new value differs from the stored one. The event carries the
 * property's name, filled in by CallerMemberName. The four-argument constructor writes the fields
 * directly, so building an instance raises no events.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Maps.Common.Types;

public class FontFormat : INotifyPropertyChanged
{
    private int fontSize;
    private bool boldText;
    private bool italicText;
    private string fontFamily;
    public int FontSize
    {
        get => fontSize;
        set
        {
            if (fontSize != value)
            {
                fontSize = value;
                // CallerMemberName fills in "FontSize" here; the other setters work the same way.
                OnPropertyChanged();
            }
        }
        
    }

    public bool BoldText
    {
        get => boldText;
        set
        {
            if (boldText != value)
            {
                boldText = value;
                OnPropertyChanged();
            }
        }
    }

    public bool ItalicText
    {
        get => italicText;
        set
        {
            if (italicText != value)
            {
                italicText = value;
                OnPropertyChanged();
            }
        }
    }
    public string FontFamily
    {
        get => fontFamily;
        set
        {
            // String != compares by value, so assigning an equal string held in a different object
            // raises nothing.
            if (fontFamily != value)
            {
                fontFamily = value;
                OnPropertyChanged();
            }
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// Writes the backing fields, not the properties, so no PropertyChanged is raised during
    /// construction.
    /// </summary>
    public FontFormat(string fontFamily,int fontSize, bool boldText, bool italicText)
    {
        this.fontSize = fontSize;
        this.boldText = boldText;
        this.italicText = italicText;
        this.fontFamily = fontFamily;
    }

    public FontFormat()
    {
    }

    /// <summary>
    /// Subclasses can override this to react to changes, or call it with an explicit name to
    /// announce a derived property.
    /// </summary>
    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        var eventArgs = new PropertyChangedEventArgs(propertyName);
        OnPropertyChanged(eventArgs);
    }

    private void OnPropertyChanged(PropertyChangedEventArgs e) => PropertyChanged?.Invoke(this, e);

}
