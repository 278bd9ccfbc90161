/*
 * Checks IconCache lookups: the instance overload returns 0 with a texture for a known name, or -1
 * with a null texture otherwise. The static overloads return the texture or null, looked up by
 * name or by WidgetType.
 */
using UnityEngine;
using Xunit;

using Diva.Interface;

namespace Diva.Tests
{
    public class IconCacheTests
    {
        [Fact]
        public void IconsLoadByNameAndWidgetType()
        {
            IconCache icon_cache = new IconCache();
            Texture2D texture;

            Assert.Equal(0, icon_cache.GetIcon("file-o", out texture));
            Assert.Equal(1, texture.width);
            Assert.NotNull(IconCache.GetIcon(WidgetType.Counter));
            Assert.Equal(Color.clear, IconCache.GetIcon("empty").GetPixel(0, 0));
            Assert.Equal(-1, icon_cache.GetIcon("no-such-icon", out texture));
            Assert.Null(texture);
            Assert.Null(IconCache.GetIcon("no-such-icon"));
        }
    }
}
