/*
 * Drives the AJAX example page through the console host and checks callback dispatch. Each
 * callback is a form post carrying an extra request header, and the JSON that comes back holds
 * either a result or an exception object. The test first checks that the page links its client
 * script and that the script is served. It then covers a page method, one that returns content
 * with a script, a method on a named control, an unknown name, an inherited control method and an
 * argument that cannot be converted.
 */
using Xunit;

namespace CALLEDOR.Tests
{
    /// <summary>018's AJAX page base on the obout stand-in, in the console's example page AjaxExample.aspx.</summary>
    public class AjaxPageTests
    {
        /// <summary>
        /// Starts with a null cookie on every call, so no callback shares session state with
        /// another. A status other than 200 fails the test and puts the response body in the
        /// failure message.
        /// </summary>
        static string Callback(string form)
        {
            string cookie = null;
            int status;
            // The OBPostReq header is what turns the post into a callback, so the answer is JSON
            // instead of the rendered page.
            string answer = WebHost.Console.Post("AjaxExample.aspx", form, ref cookie, out status, "OBPostReq: true");
            Assert.True(status == 200, answer);
            return answer;
        }

        [Fact]
        public void CallbacksReachPageAndControlMethodsAndUnknownOnesComeBackAsErrors()
        {
            string cookie = null;
            int status;
            // The plain page must reference its client script through the same page with
            // getScript=1, and that query must return the script that defines ob_post.
            Assert.Contains("src=\"/webapp/AjaxExample.aspx?getScript=1\"", WebHost.Console.Get("AjaxExample.aspx", "", ref cookie, out status));
            Assert.Contains("var ob_post", WebHost.Console.Get("AjaxExample.aspx", "getScript=1", ref cookie, out status));

            // Each parameter arrives as __OBParam_ plus its name; times=2 makes the greeting
            // appear twice, and exception stays null.
            Assert.StartsWith("{\"result\":\"Hello you! Hello you!\",\"exception\":null", Callback("__OBEvent=Greet&__OBParam_name=you&__OBParam_times=2"));
            // Refresh answers with an object that holds the new markup and a script that puts
            // response.content into the panel element.
            Assert.Contains("{\"content\":\"<span id=\\\"message\\\">fresh</span>\",\"script\":\"document.getElementById(\\\"panel\\\").innerHTML = response.content;\"}",
                Callback("__OBEvent=Refresh&__OBParam_text=fresh"));
            // An event written as controlId:Method runs a method on that control, and containerId
            // reaches the returned script as the target element.
            Assert.Contains("getElementById(\\\"box\\\")", Callback("__OBEvent=panel:UpdateIn&__OBParam_containerId=box"));
            Assert.Contains("\"exception\":{\"type\":\"ServerMethodNotImplemented\"", Callback("__OBEvent=Nope"));
            Assert.Contains("\"exception\":{\"type\":\"ServerMethodNotImplemented\"", Callback("__OBEvent=message:DataBind")); // ASP.NET's own methods are not callbacks
            // The text "two" cannot become the number for times, and the failure comes back inside
            // the JSON instead of as an HTTP error.
            Assert.Contains("\"exception\":{\"type\":\"InvalidCastException\"", Callback("__OBEvent=Greet&__OBParam_name=you&__OBParam_times=two"));
        }
    }
}
