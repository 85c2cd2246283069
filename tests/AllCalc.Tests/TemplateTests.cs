/*
 * Checks that every menu child in the shipped templates/app.json names an HTML file that exists
 * beside it.
 */
using System.IO;
using System.Web.Script.Serialization;
using Xunit;

namespace AllCalc.Tests
{
    public class TemplateTests
    {
        [Fact]
        public void AppJsonMenusPointAtShippedTemplates()
        {
            // Files are looked up next to the assembly that contains AppConfig.
            string baseDir = Path.GetDirectoryName(typeof(AppConfig).Assembly.Location);
            string json = File.ReadAllText(Path.Combine(baseDir, "templates", "app.json"));
            var config = new JavaScriptSerializer().Deserialize<AppConfig>(json);

            Assert.NotEmpty(config.menus);
            foreach (var menu in config.menus)
            {
                Assert.NotEmpty(menu.children);
                foreach (var child in menu.children)
                {
                    // child.file is the failure message, so a failing run names the missing
                    // template.
                    Assert.True(File.Exists(Path.Combine(baseDir, "templates", child.file + ".html")), child.file);
                }
            }
        }
    }
}
