/*
 * Checks the TempData extensions for storing, converting and reading values, messages and errors
 * on a TempDataDictionary that loads nothing and saves nothing.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using RalraTra.Web.Extensions;

namespace RalraTra.Web.Tests;

public class TempDataExtensionsTests
{
    /// <summary>
    /// Loads an empty dictionary and drops saves, so the dictionary works without a cookie or
    /// session store.
    /// </summary>
    private class NoStore : ITempDataProvider
    {
        public IDictionary<string, object> LoadTempData(HttpContext context) => new Dictionary<string, object>();
        public void SaveTempData(HttpContext context, IDictionary<string, object> values) { }
    }

    /// <summary>
    /// xUnit makes a new class instance per test, so each test starts with empty TempData.
    /// </summary>
    private readonly TempDataDictionary _tempData = new(new DefaultHttpContext(), new NoStore());

    [Fact]
    public void Set_and_Get_store_values_and_convert_or_default_on_read()
    {
        _tempData.Set("count", "42");
        _tempData.Set<string>("none", null);

        Assert.Equal("42", _tempData.Get<string>("count"));
        // The stored string "42" is converted to 42 on read.
        Assert.Equal(42, _tempData.Get<int>("count"));
        // A missing key, a stored null and text that cannot be converted, such as "many", all read
        // as the type's default of 0.
        Assert.Equal(0, _tempData.Get<int>("absent"));
        Assert.Equal(0, _tempData.Get<int>("none"));
        _tempData.Set("word", "many");
        Assert.Equal(0, _tempData.Get<int>("word"));
        // An empty or null key throws ArgumentException.
        Assert.Throws<ArgumentException>(() => _tempData.Set("", 1));
        Assert.Throws<ArgumentException>(() => _tempData.Get<int>(null));
    }

    [Fact]
    public void Messages_and_errors_read_back_and_read_empty_when_unset()
    {
        Assert.Equal(string.Empty, _tempData.GetMSG());
        Assert.Equal(string.Empty, _tempData.GetError());

        _tempData.SetMSG("Saved");
        // A null error reads back as an empty string.
        _tempData.SetError(null);
        Assert.Equal("Saved", _tempData.GetMSG());
        Assert.Equal(string.Empty, _tempData.GetError());
        _tempData.SetError("Broken");
        // SetError stores the text directly under the key "Error".
        Assert.Equal("Broken", _tempData["Error"]);
    }
}
