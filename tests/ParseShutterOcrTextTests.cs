/*
 * Checks the offline parser that turns the OCR text of a shutter form into JSON, feeding it lines
 * joined by CRLF. Parse returns the whole form, and Items returns just its items array.
 */
using Newtonsoft.Json.Linq;
using Post.Vision;

namespace Post.Tests;

public class ParseShutterOcrTextTests
{
    private static JObject Parse(params string[] lines) =>
        JObject.Parse(VisionFormReader.ParseShutterOcrTextToJson(string.Join("\r\n", lines)));

    private static JArray Items(params string[] lines) => (JArray)Parse(lines)["items"];

    [Fact]
    public void ReadsCommaAndDotDecimalsAsWidthAndHeight()
    {
        var item = Items("175,75 124.5 2")[0];

        Assert.Equal(175.75f, item.Value<float>("width"));
        Assert.Equal(124.5f, item.Value<float>("height"));
        Assert.Equal(2, item.Value<int>("amount"));
    }

    [Fact]
    public void TakesTheFirstInRangePairAndTheAmountAfterIt()
    {
        // 5 and 30 are below 40, 2025 is above 450; 200 after the pair is no amount, nor is a room number after the amount.
        var items = Items("5 30 129 100,5 200 3 31.12.2025", "2025 150 120", "2025 1", "160 120 1 غرفة 2");

        // The third line, 2025 1, holds no pair and gives no item, so items[2] comes from the last
        // line. The second line has nothing after its pair and gets amount 1.
        Assert.Equal(3, items.Count);
        Assert.Equal(129f, items[0].Value<float>("width"));
        Assert.Equal(100.5f, items[0].Value<float>("height"));
        Assert.Equal(3, items[0].Value<int>("amount"));
        Assert.Equal(150f, items[1].Value<float>("width"));
        Assert.Equal(120f, items[1].Value<float>("height"));
        Assert.Equal(1, items[1].Value<int>("amount"));
        Assert.Equal(1, items[2].Value<int>("amount"));
    }

    [Fact]
    public void SkipsLinesWithoutAPairAndKeepsIdenticalRowsOnce()
    {
        // The first three lines give no item: each has a single number or none in range. Of the
        // two identical rows, one is kept, while the next row differs only in its location word
        // and stays.
        var items = Items("غرفة 1", "150", "500 600 2", "150 120 2 مطبخ", "150 120 2 مطبخ", "150 120 2 حمام", "150 120 1");

        Assert.Equal(new[] { "مطبخ", "حمام", null }, items.Select(i => i.Value<string>("location")));
        Assert.Equal(new[] { 2, 2, 1 }, items.Select(i => i.Value<int>("amount")));
    }

    [Fact]
    public void MarksArchesAndLocationsByTheirWords()
    {
        var items = Items(
            "100 100 1 √ مطبخ حمام",
            "110 100 1 ✓ حمام",
            "120 100 1 دوران غرفه 1",
            "130 100 1 غرفة2",
            "140 100 1 استقبال",
            "150 100 1 x");

        // The third row has no check mark, so its first word alone sets hasArch; the first row
        // keeps only its first location word.
        Assert.Equal(new[] { true, true, true, false, false, false }, items.Select(i => i.Value<bool>("hasArch")));
        Assert.Equal(new[] { "مطبخ", "حمام", "غرفة 1", "غرفة 2", "R.c", null }, items.Select(i => i.Value<string>("location")));
    }

    [Fact]
    public void ReadsTheNameAndCityLines()
    {
        // The later line does not change customerName, and since no line holds a phone, phone is
        // null.
        var form = Parse("Name: mr. Karim", "Heliopolis", "Karim Adel", "100 100 1");

        Assert.Equal("mr. Karim", form.Value<string>("customerName"));
        Assert.Equal("هليوبوليس", form.Value<string>("address"));
        Assert.Null(form.Value<string>("phone"));
    }
}
