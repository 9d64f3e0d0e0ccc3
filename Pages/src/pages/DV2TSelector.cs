using INIParser;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Pages
{
  /// <summary>
  /// A DV2T whose value is chosen from lists held in ISelectorData2 representations, each
  /// registered in _items under a string key. The empty key is the primary representation. Count,
  /// SetItems, SaveItems and RefreshUIControls only ever use that one, and the key-taking members
  /// default to it.
  /// </summary>
  public class DV2TSelector<T> : DV2T<T>, IDV2Selector<T>
  {
    public DV2TSelector(Device device, Action<IDV2<T>>? selfDestruct, string name, string description, bool isStateStored, bool isDynamic)
      : base(device, selfDestruct, name, description, isStateStored)
    {
      IsDynamic = isDynamic;
    }

    #region Properties

    /// <summary>
    /// If true, then this is a dynamic selector; its items can change at runtime.
    /// </summary>
    public bool IsDynamic { get; init; }


    /// <summary>
    /// The number of items held by the primary selector representation.
    /// </summary>
    public int Count => _items[""].Count;

    /// <summary>
    /// Fetches the <see cref="ISelectorData2{T}"/> instance associated with <paramref name="key"/>.
    /// </summary>
    public ISelectorData2 GetSelectorData(string key = "")
    {
      if (!_items.TryGetValue(key, out var tvd))
      {
        throw new KeyNotFoundException($"{Name} selector tried to GetSelectorData with key=\"{key}\", but no selector-style representation is registered with this key.");
      }

      return tvd;
    }

    /// <summary>
    /// Fetches or sets the underlying data instance's index via its GetIndex() function.
    /// </summary>
    /// <remarks>
    /// <para>When setting the data index directly, you should call <see cref="FlushGUI(string)"/>
    /// explicitly to update the UI.</para>
    /// </remarks>
    public int Index
    {
      get => GetIndex();
      // Writes through SetIndex on the primary key, so the same exceptions apply and the UI is not
      // refreshed.
      set => SetIndex(value);
    }

    /* The following can only set and fetch the data index, not the behaviour
     * associated with Index. If so desired, the Index member can call those functions.
     */

    /// <summary>
    /// Fetches the index of the current value in the representation registered at <paramref name="key"/>.
    /// </summary>
    /// <exception cref="KeyNotFoundException">Thrown when <paramref name="key"/> was not found.</exception>
    public int GetIndex(string key = "")
    {
      if (!_items.TryGetValue(key, out var tvd))
      {
        throw new KeyNotFoundException($"{Name} selector tried to GetIndex with key = \"{key}\", but no selector-style representation is registered with this key.");
      }

      // The index is not stored; it is recomputed from Value on each call, so it follows any
      // direct Value assignment.
      return tvd.GetIndexFromData(Value);
    }

    /// <summary>
    /// Fetches or sets the underlying data instance's display string via its GetText() function.
    /// </summary>
    /// <remarks>
    /// <para>When setting the data index directly, you should call <see cref="FlushGUI(string)"/>
    /// explicitly to update the UI.</para>
    /// </remarks>
    public string DisplayValue
    {
      get => GetText();
      set => SetText(value);
    }

    /// <summary>
    /// Fetches the display text of the current value in the representation registered at <paramref name="key"/>.
    /// </summary>
    /// <exception cref="KeyNotFoundException">Thrown when <paramref name="key"/> was not found.</exception>
    public string GetText(string key = "")
    {
      if (!_items.TryGetValue(key, out var tvd))
      {
        throw new KeyNotFoundException($"{Name} selector tried to GetText with key = \"{key}\", but no selector-style representation is registered with this key.");
      }

      return tvd.GetTextFromData(Value);
    }

    /// <summary>
    /// Sets the selector's data index at <paramref name="key"/>; does <b>not</b> update the UI.
    /// </summary>
    /// <remarks>
    /// <para>When setting the data index directly, you should call <see cref="FlushGUI(string)"/>
    /// explicitly to update the UI.</para>
    /// </remarks>
    /// <exception cref="IndexOutOfRangeException">Thrown when <paramref name="index"/> references an position outside the underlying data array.</exception>
    public void SetIndex(int index, string key = "")
    {
      // A missing key throws KeyNotFoundException, and a known key with no data at index throws
      // IndexOutOfRangeException. Value is left unchanged in both cases.
      if (_items.TryGetValue(key, out var tvd))
      {
        if (tvd.TryGetData(index, out var data))
        {
          // Goes through the Value setter, so any BeforeValueUpdate checks and AfterValueUpdate
          // handlers attached to this instance still run.
          Value = data;
          return;
        }

        throw new IndexOutOfRangeException($"{Name} selector tried to SetIndex = {index} with key = \"{key}\", but no data corresponds to this index for selector-style representations registered with this key.");
      }

      throw new KeyNotFoundException($"{Name} selector tried to SetIndex with key = \"{key}\", but no selector-style representation is registered with this key.");
    }

    /// <summary>
    /// Sets the selector's value to the data instance matching the string <paramref name="text"/>;
    /// does <b>not</b> update the UI.
    /// </summary>
    /// <remarks>
    /// <para>When setting the data index directly, you should call <see cref="FlushGUI(string)"/>
    /// explicitly to update the UI.</para>
    /// </remarks>
    /// <exception cref="IndexOutOfRangeException">
    /// Thrown when no item corresponds to this display string.
    /// </exception>
    public void SetText(string text, string key = "")
    {
      if (_items.TryGetValue(key, out var tvd))
      {
        // Matching is whatever TryGetData defines. When nothing matches, Value is left unchanged
        // and IndexOutOfRangeException is raised.
        if (tvd.TryGetData(text, out var data))
        {
          Value = data;
          return;
        }

        throw new IndexOutOfRangeException($"{Name} selector tried to SetText = \"{text}\" with key = \"{key}\", but no data corresponds to this text for selector-style representations registered with this key.");
      }

      throw new KeyNotFoundException($"{Name} selector tried to SetText with key = \"{key}\", but no selector-style representation is registered with this key.");
    }

    #endregion

    #region Fetching Methods
    /// <summary>
    /// <para>Fetches the text items associated with a particular instance of
    /// <see cref="ISelectorData{TDataInterface}"/> or
    /// <see cref="ISelectorData2{TDataType}"/>, stored at <paramref name="key"/>.</para>
    /// </summary>
    public string[] GetDisplayItems(string key = "")
    {
      if (!_items.TryGetValue(key, out var tvd))
      {
        throw new KeyNotFoundException($"{Name} selector tried to GetDisplayItems with key=\"{key}\", but no selector-style representation is registered with this key.");
      }

      return tvd.Text;
    }

    #endregion

    #region Setters

    #region Set via instance assignment

    /// <summary>
    /// Assigns a new <see cref="ISelectorData2{T}"/> instance representing the data
    /// associated with the primary selector representation (as registered by 
    /// <see cref="AddItemsRepresentation(ISelectorData2{T}, string)"/> when the selector
    /// was instantiated).
    /// </summary>
    public void SetItems(ISelectorData2<T> sd)
    {
      if (!IsDynamic)
      {
        throw new InvalidOperationException($"Cannot set {Name} items: Non-dynamic selectors cannot be updated after profile loading time.");
      }

      // Replaces only the primary representation; entries under other keys keep their old items.
      _items[""] = sd;
      // Without this, bound ComboBox and ListBox controls would keep listing the old texts.
      RefreshUIControls();
    }

    public virtual void SetItems(System.Collections.IEnumerable data, IEnumerable<string>? text = null) => throw new NotImplementedException();

    public virtual void SetItems(T[] data, string[]? text = null) => throw new NotImplementedException();

    public virtual void LoadItems(Section section) => throw new NotImplementedException();

    public virtual (string[] keys, string[] values) SaveItems()
    {
      if (!IsDynamic)
      {
        throw new InvalidOperationException($"Cannot save items from {Name}: Non-dynamic selectors do not support saving items.");
      }
      
      // With no primary representation registered, only the COUNT entry is written, with value 0.
      int cnt = _items.TryGetValue("", out var dyn) ? dyn.Count : 0;
      // The layout is COUNT, then one VAL entry per item, then one VALDEF entry per item; 3 items
      // give 1 + 3 + 3 = 7 keys.
      string[] keys = new string[cnt * 2 + 1];
      string[] vals = new string[cnt * 2 + 1];
      keys[0] = "COUNT";
      vals[0] = cnt.ToString();

      if (cnt == 0 || dyn == null)
      {
        return (keys, vals);
      }
      
      // i runs on across both loops: VAL entries occupy 1..cnt and VALDEF entries cnt+1..2*cnt,
      // which keeps keys and vals aligned.
      int i = 1;
      for (int j = 0; j < cnt; ++j)
      {
        string str_idx = INIUtilities.GetStrIndex(j);
        keys[i] = $"VAL{str_idx}";
        vals[i++] = dyn.GetText(j);
      }

      for (int j = 0; j < cnt; ++j)
      {
        string str_idx = INIUtilities.GetStrIndex(j);
        keys[i] = $"VALDEF{str_idx}";
        // Items whose data is null are saved as an empty string.
        vals[i++] = dyn.GetData(j)?.ToString() ?? "";
      }
      
      return (keys, vals);
    }

    #endregion
    
    #region Key checker

    public bool HasKey(string key) => _items.ContainsKey(key);

    #endregion

    /// <summary>
    /// Updates the underlying data items source array in the appropriate active GUI controls.
    /// </summary>
    protected void RefreshUIControls()
    {
      // Selector controls belong to the UI thread. Invoke runs the update there and blocks the
      // caller until it finishes.
      Application.Current.Dispatcher.Invoke(() =>
      {
        // We can't reassign the ItemsSource for other controls; that will overwrite the instance's dynamically-created UI.
        var selectors = UIControls.Where(x => x.ControlType is ControlType.ComboBox or ControlType.ListBox);
        foreach (var instance in selectors)
        {
          if (instance.ControlInstance is Selector sel)
          {
            // Every ComboBox and ListBox gets the primary list, whatever key its control was
            // registered with.
            sel.ItemsSource = _items[""].Text;
            // The old selected index may not fit the new list, so the selection is cleared. Value
            // itself is not changed here.
            sel.SelectedIndex = -1;
          }
        }
      });
    }

    #endregion

    /// <summary>
    /// Tries to parse the integer at <paramref name="value"/> to the dynamic selector.
    /// </summary>
    protected bool IndexParse(string value)
    {
      try
      {
        // NumberStyles.Integer accepts surrounding whitespace and a leading sign but no group
        // separators. " -2 " gives -2, while "1,000" fails with FormatException.
        int i = int.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);
        // Sets through the primary representation; a bad index or a missing primary lands in the
        // catches below. Exceptions of other types, such as those from value-update checks, are
        // not caught here.
        Index = i;
        return true;
      }
      catch (FormatException e)
      {
        ErrorHandling.RaiseError(3000, $"{Name} failed to parse \"{value}\" as an integer dynamic selector index: {e.Message}.", e, false);
      }
      catch (OverflowException e)
      {
        ErrorHandling.RaiseError(3000, $"{Name} failed to parse \"{value}\" as an integer dynamic selector index: {e.Message}.", e, false);
      }
      catch (IndexOutOfRangeException e)
      {
        ErrorHandling.RaiseError(3000, $"{e.Message}", e, false);
      }
      catch (KeyNotFoundException e)
      {
        // Only the primary key is used here, so this means no primary representation was
        // registered.
        ErrorHandling.RaiseError(3000, $"Dynamic selector \"{Name}\" has no items!", e, false);
      }

      // Every handled failure is reported as error 3000 without rethrowing, and Value stays
      // unchanged.
      return false;
    }

    /// <summary>
    /// Keyed by representation key; the empty key holds the primary representation.
    /// </summary>
    protected readonly Dictionary<string, ISelectorData2<T>> _items = new();

    #region IDisposable

    private bool disposed;

    /// <summary>
    /// The disposed flag makes repeated calls release the representations only once; the base class
    /// is still called each time.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (!disposed)
      {
        if (disposing)
        {
          foreach (var (key, itm) in _items)
          {
            itm.Dispose();
          }

          // Cleared after disposal so later lookups throw KeyNotFoundException instead of reaching
          // disposed instances.
          _items.Clear();
        }
        
        disposed = true;
      }
      
      base.Dispose(disposing);
    }

    #endregion
  }
}
