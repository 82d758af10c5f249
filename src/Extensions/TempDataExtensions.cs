/*
 * Extension methods that store and read TempData entries, with a typed getter that converts values
 * and fixed keys for error and status messages.
 */
using System;
using Microsoft.AspNetCore.Mvc.ViewFeatures;

namespace RalraTra.Web.Extensions;

public static class TempDataExtensions
{
    private const string MSG = "MSG";
    private const string Error = "ERROR";

    public static void Set<T>(this ITempDataDictionary dic, string key, T itm)
    {
        ArgumentNullException.ThrowIfNull(dic);
        if (string.IsNullOrEmpty(key)) throw new ArgumentException("Key cannot be null or empty", nameof(key));
        dic[key] = itm;
    }

    public static T? Get<T>(this ITempDataDictionary dic, string key)
    {
        ArgumentNullException.ThrowIfNull(dic);
        if (string.IsNullOrEmpty(key)) throw new ArgumentException("Key cannot be null or empty", nameof(key));

        // A missing key yields default(T), not an exception.
        if (!dic.TryGetValue(key, out var raw)) return default;
        if (raw is T t) return t;

        try
        {
            // Values of another type go through Convert.ChangeType; a stored int 5 read as long
            // returns 5L, and any conversion failure returns default.
            return (T?)Convert.ChangeType(raw, typeof(T));
        }
        catch
        {
            return default;
        }
    }

    public static void SetError(this ITempDataDictionary dic, string msg)
    {
        // Null messages are stored as an empty string.
        dic["Error"] = msg ?? string.Empty;
    }

    public static string GetError(this ITempDataDictionary dic)
    {
        // A null or non-string value comes back as an empty string.
        return dic["Error"] as string ?? string.Empty;
    }

    public static void SetMSG(this ITempDataDictionary dic, string msg)
    {
        dic[MSG] = msg ?? string.Empty;
    }

    public static string GetMSG(this ITempDataDictionary dic)
    {
        return dic[MSG] as string ?? string.Empty;
    }
}
