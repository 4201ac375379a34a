/*
 * Checks rules that need no forms: which strings count as codes and how single digits are
 * normalized, how Json reads, gets and writes values, when Updater.Apply refuses, and how prices
 * are formatted. Only the updater test starts a KasaService.exe process, to serve a file with a
 * known hash.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

namespace TelviVan.Tests
{
    public class RulesTests
    {
        [Fact]
        public void CodesAreExactlyFourAsciiDigitsAndAnyNumeralSetIsRead()
        {
            Assert.True(Codes.Valid("4827"));
            Assert.False(Codes.Valid("482"));
            Assert.False(Codes.Valid("48271"));
            Assert.False(Codes.Valid("48a7"));
            // Valid takes only ASCII digits, yet Normalize maps one non-ASCII digit to its ASCII
            // form and any non-digit to '\0'.
            Assert.False(Codes.Valid("٤٨٢٧"));
            Assert.False(Codes.Valid(null));
            Assert.Equal('4', Codes.Normalize('٤'));
            Assert.Equal('7', Codes.Normalize('7'));
            Assert.Equal('\0', Codes.Normalize('a'));
        }

        [Fact]
        public void JsonReadsOnlyObjectsAndGettersTakeMissingKeysAndNull()
        {
            // Read gives null for null, empty or malformed text, a top-level array and an HTML
            // page.
            Assert.Null(Json.Read(null));
            Assert.Null(Json.Read(""));
            Assert.Null(Json.Read("{\"code\" 1}"));
            Assert.Null(Json.Read("[1, 2]"));
            Assert.Null(Json.Read("<h1>Bad gateway</h1>"));

            Dictionary<string, object> d = Json.Read("{\"a\": \"x\", \"n\": 12345678901, \"f\": 2.0, \"b\": true, \"o\": {\"k\": 1}, \"l\": [{}, {}]}");
            Assert.Equal("x", Json.Str(d, "a"));
            // 12345678901 is beyond int range, so Num returns long; 2.0 reads as 2 and a string
            // value as 0.
            Assert.Equal(12345678901L, Json.Num(d, "n"));
            Assert.Equal(2L, Json.Num(d, "f"));
            Assert.Equal(0L, Json.Num(d, "a"));
            Assert.True(Json.Bool(d, "b"));
            Assert.Equal(1L, Json.Num(Json.Obj(d, "o"), "k"));
            Assert.Equal(2, Json.Arr(d, "l").Count);
            // A null object or a missing key gives null, 0, false or an empty list, and Obj on a
            // string value gives null.
            Assert.Null(Json.Str(null, "a"));
            Assert.Equal(0L, Json.Num(d, "missing"));
            Assert.False(Json.Bool(null, "b"));
            Assert.Null(Json.Obj(d, "a"));
            Assert.Empty(Json.Arr(null, "l"));
            // Write followed by Read gives the same value back.
            Assert.Equal("x", Json.Str(Json.Read(Json.Write(d)), "a"));
        }

        [Fact]
        public void UpdaterRefusesAFailedDownloadABadHashAndNotReady()
        {
            using (StandIn server = new StandIn())
            {
                Api api = new Api(server.Url);
                string url = server.Url + "/photos/ayse.png";
                // The expected hash is the lowercase hex SHA-256 of the file the service serves.
                string hash = string.Concat(SHA256.Create().ComputeHash(api.Download(url).Result).Select(b => b.ToString("x2")));
                bool asked = false;
                // ready() never says yes here: the running program is the test runner.
                System.Func<bool> ready = () => { asked = true; return false; };
                // A download that fails makes Apply return false.
                Assert.False(Updater.Apply(new Api("http://127.0.0.1:1"), "9", "http://127.0.0.1:1/x.exe", hash, ready).Result);
                // A mismatching hash makes Apply return false without calling ready.
                Assert.False(Updater.Apply(api, "9", url, new string('0', 64), ready).Result);
                Assert.False(asked);
                // The uppercase hash passes, so the comparison ignores case; Apply then calls
                // ready, which says no, and returns false.
                Assert.False(Updater.Apply(api, "9", url, hash.ToUpperInvariant(), ready).Result);
                Assert.True(asked);
            }
        }

        [Fact]
        public void PricesAreKurusShownAsLira()
        {
            Assert.Equal("149,90 TL", Theme.Price(14990));
            // Kuruş are divided by 100, with a comma before the last two digits and dots between
            // thousands: 123405 gives 1.234,05 TL.
            Assert.Equal("1.234,05 TL", Theme.Price(123405));
        }
    }
}
