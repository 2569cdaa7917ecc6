/*
 * Checks filters built by the object factory. Extension filters compare without regard to case and
 * accept either a bare extension or a file name. A white list passes only listed values and a
 * black list passes the rest. Size limits include the boundary, and name values are lower-cased
 * while path values are kept as given.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Base.Filter;
using Xunit;

namespace Sytetor.Backup.Desktop.Tests.Interoperability;

public class FilterTests
{
    private readonly ObjectFactory _factory = new();

    [Fact]
    public void ExtensionFilter_WhiteListKeepsOnlyListedExtensions_BlackListTheOthers()
    {
        var whiteList = _factory.CreateExtensionFilter("allowed", FilterMode.WhiteList, ".PDF", ".docx");
        var blackList = _factory.CreateExtensionFilter("denied", FilterMode.BlackList, ".pdf", ".docx");

        Assert.True(whiteList.IsValid(".pdf"));
        // "report.DOCX" passes against ".docx", so the filter takes the extension from a full file
        // name and ignores case.
        Assert.True(whiteList.IsValid("report.DOCX"));
        Assert.False(whiteList.IsValid(".exe"));
        Assert.False(blackList.IsValid(".Pdf"));
        Assert.True(blackList.IsValid(".exe"));
    }

    [Fact]
    public void ExtensionFilter_EmptyWhiteListRejectsAll_EmptyBlackListAcceptsAll()
    {
        // With no values, a white list has nothing to match and rejects everything, while a black
        // list has nothing to exclude.
        Assert.False(_factory.CreateExtensionFilter("allowed", FilterMode.WhiteList).IsValid(".txt"));
        Assert.True(_factory.CreateExtensionFilter("denied", FilterMode.BlackList).IsValid(".txt"));
    }

    [Fact]
    public void SizeFilter_BoundaryIsInclusive_AndBlackListFlipsTheSide()
    {
        var maximum = _factory.CreateSizeFilter("max", FilterMode.WhiteList, 100, FilterNumericBoundaryType.UpperBoundary);
        var minimum = _factory.CreateSizeFilter("min", FilterMode.WhiteList, 100, FilterNumericBoundaryType.LowerBoundary);
        // A black-listed upper boundary inverts the test: 101, above the limit of 100, passes and
        // 99 fails.
        var notAboveMaximum = _factory.CreateSizeFilter("not max", FilterMode.BlackList, 100, FilterNumericBoundaryType.UpperBoundary);

        Assert.True(maximum.IsValid(100));
        Assert.False(maximum.IsValid(101));
        Assert.True(minimum.IsValid(100));
        Assert.False(minimum.IsValid(99));
        Assert.True(notAboveMaximum.IsValid(101));
        Assert.False(notAboveMaximum.IsValid(99));
    }

    [Fact]
    public void NameFilterValuesAreLowerCased_PathFilterValuesKeepTheirCase()
    {
        var nameFilter = _factory.CreateNameFilter("names", FilterMode.WhiteList, "Report.PDF");
        var pathFilter = _factory.CreatePathFilter("paths", FilterMode.BlackList, "/Data/Reports");

        Assert.Equal(new[] { "report.pdf" }, nameFilter.Value);
        Assert.Equal(FilterType.Name, nameFilter.Type);
        Assert.Equal(new[] { "/Data/Reports" }, pathFilter.Value);
        Assert.Equal(FilterType.Path, pathFilter.Type);
        Assert.Equal(FilterMode.BlackList, pathFilter.Mode);
    }
}
