using System.Collections.Generic;

namespace Buildaria.UI.Screens;

/// <summary>
/// Arguments for screen transitions.
/// </summary>
public class ScreenTransitionArgs
{
	/// <summary>
	/// Gets the transition data dictionary.
	/// </summary>
	public Dictionary<string, object> Data { get; }

	public ScreenTransitionArgs()
	{
		Data = [];
	}

	public ScreenTransitionArgs(Dictionary<string, object> data)
	{
		// A null dictionary is swapped for an empty one, so Data is never null.
		Data = data ?? [];
	}

	/// <summary>
	/// Gets a value from the transition data.
	/// </summary>
	public T Get<T>(string key, T defaultValue = default!)
	{
		// A stored value of the wrong type also returns the default, so Has can be true while Get
		// returns the default.
		if (Data.TryGetValue(key, out var value) && value is T typedValue)
		{
			return typedValue;
		}
		return defaultValue;
	}

	/// <summary>
	/// Checks if a key exists in the transition data.
	/// </summary>
	public bool Has(string key)
	{
		return Data.ContainsKey(key);
    }

    /// <summary>
    /// Sets a value in the transition data.
    /// </summary>
    public ScreenTransitionArgs Set(string key, object value)
    {
        // Setting a key that already exists overwrites its value; returning this lets calls be
        // chained.
        Data[key] = value;
        return this;
    }
}
