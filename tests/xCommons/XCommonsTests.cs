/*
 * Checks helpers of the xCommons library: error codes and their exception, the validation builder,
 * JSON helpers, conversions, and property copying and comparison, with Item as the sample object.
 */
using xCommons.Exceptions;
using xCommons.Extensions;
using xCommons.Providers;
using xExceptions.Constants;
using Xunit;

namespace xTests.xCommons
{
    public class XCommonsTests
    {
        /// <summary>
        /// Plain three-property object; Note lets the copy and compare tests show which values are
        /// kept.
        /// </summary>
        private class Item
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public string Note { get; set; }
        }

        [Fact]
        public void ErrorCodesCarryTheirNumberAndText()
        {
            Assert.Equal(301, (int)XException.LoginFailed);
            // Throw on an error code raises XErrorException whose Error carries the code's number
            // and text.
            var thrown = Assert.Throws<XErrorException>(() => XException.LoginFailed.Throw());
            Assert.Equal(301, thrown.Error.Id);
            Assert.Equal("Login Failed ...", thrown.Error.Message);
            Assert.Equal(202, "{\"id\":202,\"message\":\"x\"}".ToXError().Id);
            // Text that is not JSON gives null rather than an exception.
            Assert.Null("<html>not json</html>".ToXError());
        }

        [Fact]
        public async Task ValidationThrowsTheCodeOfTheFirstFailingRule()
        {
            var provider = new XValidationProvider();
            // Every rule passes here, so the awaited group completes without throwing.
            await provider.GroupValidationBuilder().AddNotNull("a", 1).AddNotEmpty("x").AddEmailAddress("a@b.io").ValidateGroupAsync();
            var thrown = await Assert.ThrowsAsync<XErrorException>(() =>
                provider.GroupValidationBuilder().AddNotEmpty("x", "").AddEmailAddress("nope").ValidateGroupAsync());
            Assert.Equal((int)XException.InvalidArgs, thrown.Error.Id);
            // The synchronous ValidateGroup throws in the same way, with InavlidUrl for a URL
            // rule.
            thrown = Assert.Throws<XErrorException>(() => provider.GroupValidationBuilder().AddUrl("ftp:/x").ValidateGroup());
            Assert.Equal((int)XException.InavlidUrl, thrown.Error.Id);
            Assert.Throws<XErrorException>(() => provider.NotNull(null));
        }

        [Fact]
        public void JsonIsDeterministicAndMalformedTextThrows()
        {
            var item = new Item { Id = 3, Name = "a" };
            Assert.Equal(item.ToJSON(), item.ToJSON());
            // The indented form writes the property Name as name, so keys are camel-cased.
            Assert.Contains("\"name\":\"a\"", item.ToJSON(true));
            Assert.Equal("a", item.ToJSON().FromJSON<Item>().Name);
            // An empty string gives null while malformed JSON throws.
            Assert.Null("".FromJSON<Item>());
            Assert.ThrowsAny<Exception>(() => "{oops".FromJSON<Item>());
        }

        [Fact]
        public void ConversionsFallBackToDefault()
        {
            Assert.Equal(17L, "17".ConvertTo<long>());
            // Text that does not parse, and null, both give the type's default, 0 for long.
            Assert.Equal(0L, "abc".ConvertTo<long>());
            Assert.Equal(0L, ((string)null).ConvertTo<long>());
            Assert.Equal("true", true.AsHttpParamString());
            // The separator may be followed by spaces.
            Assert.Equal(new[] { 1, 2 }, "1, 2".ParseListString<int>());
            Assert.Equal(1700000000L, 1700000000L.FromTimestamp().ToTimestamp());
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", "abc".ToMd5String());
            // Normalizing trims and lowercases, so " Mixed " becomes "mixed".
            Assert.Equal(" Mixed ".ToNormalString(), "mixed");
        }

        [Fact]
        public void UpdateDataCopiesOnlyWhatTheListsAllow()
        {
            var target = new Item { Id = 1, Name = "old", Note = "keep" };
            // Id is listed to ignore and the null Note is not copied, so only Name changes and the
            // target becomes (1, "new", "keep").
            target.UpdateData(new Item { Id = 2, Name = "new", Note = null }, ignorePropertyNames: new[] { "Id" });
            Assert.Equal((1, "new", "keep"), (target.Id, target.Name, target.Note));
            // Ids 1 and 9 differ, but with Id ignored the contents match; in the next check a
            // different Name makes them differ.
            Assert.True(target.IsSameContent(new Item { Id = 9, Name = "new", Note = "keep" }, otherPropertyNamesToIgnore: new[] { "Id" }));
            Assert.False(target.IsSameContent(new Item { Id = 1, Name = "other", Note = "keep" }));
            // The string is parsed into an expression over Item and compiled to a predicate.
            var query = "Name == \"new\"".Expression<Item>().Compile();
            Assert.True(query(target));
        }
    }
}
