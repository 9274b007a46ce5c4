/*
 * Holds one change as a key with its value before and after, both stored as untyped objects.
 */
namespace mireRa;

public class KeyValueDiff
{
    public string key;
    public object oldvalue;
    public object newvalue;

    public KeyValueDiff(string key, object oldvalue, object newvalue)
    {
        this.key = key;
        this.oldvalue = oldvalue;
        this.newvalue = newvalue;
    }
}
