using System.Net;
using System.Net.Http;
using System.Net.Mime;
using System.Text;
using TachoShareAgent;
using Xunit;

namespace TachoShare.Tests
{
    public class RulesTests
    {
        [Fact]
        public void JsonIsParsedOnlyFromAnApplicationJsonResponse()
        {
            var json = new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{\"access_token\":\"a\"}", Encoding.UTF8, "application/json") };
            Assert.Equal("a", MediaTypeNamesExtra.ApplicationExtra.ParseJsonResponse<Token>(json).Result.AccessToken);

            var html = new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("<html/>", Encoding.UTF8, "text/html") };
            var error = Assert.Throws<System.AggregateException>(() => MediaTypeNamesExtra.ApplicationExtra.ParseJsonResponse<Token>(html).Wait());
            Assert.IsType<UnexpectedResponseMediaTypeException>(error.InnerException);
        }
    }
}
