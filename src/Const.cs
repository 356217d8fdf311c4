/*
 * Dictionary keyed by an enum whose indexer reads and writes values through a conversion step,
 * while Add and GetValue use the stored values directly.
 */
using System;
using System.Collections.Generic;


public class Const<TKey, TValue> where TKey : struct, Enum
{
    private readonly Dictionary<TKey, TValue> _values = new();

    public TValue this[TKey key]
    {
        get
        {
            // A missing key is answered by converting the empty string to TValue. For string this
            // yields "", but for int Convert.ChangeType throws FormatException, which surfaces as
            // an ArgumentException.
            if (_values.ContainsKey(key))
                return ConvertValue<TValue>(_values[key]!);
            else
                return ConvertValue<TValue>("")!;
        }
        set { _values[key] = ConvertValue<TValue>(value)!; }
    }

    /// <summary>
    /// Unlike the indexer setter, Add throws when the key is already present.
    /// </summary>
    public void Add(TKey key, TValue value)
    {
        _values.Add(key, value);
    }

    /// <summary>
    /// Strict lookup with no conversion; a missing key throws KeyNotFoundException instead of
    /// falling back to the empty string.
    /// </summary>
    public TValue GetValue(TKey key)
    {
        if (_values.ContainsKey(key))
        {
            return _values[key];
        }
        else
        {
            throw new KeyNotFoundException("The specified key was not found.");
        }
    }

    private T ConvertValue<T>(object value)
    {
        if (value is T)
        {
            return (T)value;
        }
        else
        {
            try
            {
                return (T)Convert.ChangeType(value, typeof(T));
            }
            catch (Exception e) when (e is InvalidCastException || e is FormatException)
            {
                throw new ArgumentException($"Cannot convert value of type {value.GetType()} to {typeof(T)}");
            }
        }
    }

    /// <summary>
    /// This public GetEnumerator lets foreach walk the pairs even though the class implements no
    /// collection interface.
    /// </summary>
    public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
    {
        return _values.GetEnumerator();
    }
}
