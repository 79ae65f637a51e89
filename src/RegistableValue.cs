/*
 * Holds a value and calls OnValueChanged on every set, even one that leaves the value unchanged;
 * the constructor sets it silently.
 */
using System;

public class RegistableValue<T>
{
    private T value;
    public Action<T> OnValueChanged;
    public T Value
    {
        get => value;
        set
        {
            this.value = value;
            OnValueChanged?.Invoke(value);
        }
    }
    public RegistableValue(T value)
    {
        this.value = value;
    }
}
