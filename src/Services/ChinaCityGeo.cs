/*
 * Resolves a place name typed in Chinese or pinyin to built-in coordinates without any network
 * lookup. TryFind returns one best match, trying an exact alias, then an exact city name, then a
 * prefix match in either direction. Search returns up to a limit of distinct cities whose alias or
 * name contains the query. Both pass the input through Normalize first, which trims it and removes
 * one administrative suffix.
 */
using System.Linq;

namespace SydaFen.Services;

/// <summary>内置中国主要城市坐标（中文名 / 拼音别名），离线查找用。</summary>
internal static class ChinaCityGeo
{
    /// <summary>
    /// Example: "杭州市" normalizes to "杭州" and matches exactly, while "哈尔" reaches the prefix step
    /// and returns 哈尔滨 because that name starts with the key.
    /// </summary>
    public static bool TryFind(string input, out (double Lat, double Lon, string Name) result)
    {
        result = default;
        string key = Normalize(input);
        if (key.Length == 0) return false;

        // An alias hit returns at once with whatever TryExact reports; each alias names an entry
        // of Cities, so such a hit succeeds.
        foreach (var (alias, city) in Aliases)
        {
            if (string.Equals(alias, key, StringComparison.OrdinalIgnoreCase))
                return TryExact(city, out result);
        }

        if (TryExact(key, out result)) return true;

        // Single-character keys skip this step, because name.StartsWith would otherwise return the
        // first city sharing that character. The first Cities entry in array order that passes
        // either test wins, so input that begins with a full city name, such as "杭州西湖", also
        // matches.
        if (key.Length >= 2)
        {
            foreach (var (name, lat, lon) in Cities)
            {
                if (key.StartsWith(name, StringComparison.OrdinalIgnoreCase) ||
                    name.StartsWith(key, StringComparison.Ordinal))
                {
                    result = (lat, lon, name);
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Case-insensitive whole-name comparison against Cities; result is default when nothing
    /// matches.
    /// </summary>
    private static bool TryExact(string key, out (double Lat, double Lon, string Name) result)
    {
        foreach (var (name, lat, lon) in Cities)
        {
            if (string.Equals(name, key, StringComparison.OrdinalIgnoreCase))
            {
                result = (lat, lon, name);
                return true;
            }
        }

        result = default;
        return false;
    }

    /// <summary>
    /// Aliases are searched first, so pinyin hits come before Chinese-name hits; "shen" matches the
    /// aliases of 深圳 and 沈阳 in alias order. A limit of zero or less yields an empty list.
    /// </summary>
    public static IReadOnlyList<(double Lat, double Lon, string Name)> Search(string query, int limit = 6)
    {
        var results = new List<(double Lat, double Lon, string Name)>();

        // Stops adding once limit is reached and drops a city already present by name, since an
        // alias and a name match can both find it.
        void AddUnique(double lat, double lon, string name)
        {
            if (results.Count >= limit) return;
            if (!results.Any(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase)))
                results.Add((lat, lon, name));
        }

        string key = Normalize((query ?? string.Empty).Trim());
        if (key.Length == 0) return results;

        foreach (var (alias, city) in Aliases)
        {
            if (alias.Contains(key, StringComparison.OrdinalIgnoreCase) && TryExact(city, out var hit))
                AddUnique(hit.Lat, hit.Lon, hit.Name);
        }

        foreach (var (name, lat, lon) in Cities)
        {
            // Matches when the name contains the key or the key begins with the whole name, so "州"
            // lists cities with that character in array order until the limit is reached.
            if (name.Contains(key, StringComparison.OrdinalIgnoreCase) ||
                key.StartsWith(name, StringComparison.OrdinalIgnoreCase))
                AddUnique(lat, lon, name);
        }

        return results;
    }

    /// <summary>
    /// Removes at most one suffix, the first in list order that fits, and only when something is
    /// left: "北京市辖区" becomes "北京", while "市" alone stays unchanged; null becomes empty.
    /// </summary>
    private static string Normalize(string s)
    {
        s = (s ?? string.Empty).Trim();
        foreach (string suffix in new[] { "市辖区", "地区", "自治州", "盟", "市", "省" })
        {
            if (s.Length > suffix.Length && s.EndsWith(suffix))
            {
                s = s[..^suffix.Length];
                break;
            }
        }
        return s;
    }

    /// <summary>
    /// Latitude then longitude in decimal degrees; array order decides which city wins a prefix
    /// match in TryFind.
    /// </summary>
    private static readonly (string Name, double Lat, double Lon)[] Cities =
    {
        ("北京", 39.9042, 116.4074), ("上海", 31.2304, 121.4737), ("天津", 39.3434, 117.3616),
        ("重庆", 29.563, 106.5516), ("广州", 23.1291, 113.2644), ("深圳", 22.5431, 114.0579),
        ("杭州", 30.2741, 120.1551), ("南京", 32.0603, 118.7969), ("苏州", 31.2989, 120.5853),
        ("无锡", 31.4912, 120.3119), ("宁波", 29.8683, 121.544), ("成都", 30.5728, 104.0668),
        ("武汉", 30.5928, 114.3055), ("西安", 34.3416, 108.9398), ("青岛", 36.0671, 120.3826),
        ("济南", 36.6512, 117.1201), ("大连", 38.914, 121.6147), ("沈阳", 41.8057, 123.4315),
        ("长春", 43.8171, 125.3235), ("哈尔滨", 45.8038, 126.5349), ("厦门", 24.4798, 118.0894),
        ("福州", 26.0745, 119.2965), ("长沙", 28.2282, 112.9388), ("郑州", 34.7466, 113.6254),
        ("合肥", 31.8206, 117.2272), ("南昌", 28.6829, 115.8582), ("昆明", 25.0389, 102.7183),
        ("贵阳", 26.647, 106.6302), ("太原", 37.8706, 112.5489), ("石家庄", 38.0428, 114.5149),
        ("兰州", 36.0611, 103.8343), ("西宁", 36.6171, 101.7782), ("银川", 38.4872, 106.2309),
        ("乌鲁木齐", 43.8256, 87.6168), ("拉萨", 29.6525, 91.1721), ("呼和浩特", 40.8426, 111.7492),
        ("南宁", 22.817, 108.3669), ("海口", 20.044, 110.199), ("佛山", 23.0215, 113.1214),
        ("东莞", 23.0207, 113.7518), ("珠海", 22.2707, 113.5767), ("中山", 22.5176, 113.3926),
        ("惠州", 23.1115, 114.4162), ("温州", 27.9949, 120.6994), ("绍兴", 30.0303, 120.5802),
        ("嘉兴", 30.7461, 120.7555), ("金华", 29.079, 119.6474), ("台州", 28.6564, 121.4208),
        ("泉州", 24.8741, 118.6757), ("烟台", 37.4638, 121.4479), ("潍坊", 36.7069, 119.1618),
        ("徐州", 34.2058, 117.2841), ("常州", 31.8112, 119.9741), ("南通", 31.9812, 120.8943),
        ("保定", 38.874, 115.4646), ("唐山", 39.6305, 118.1802), ("洛阳", 34.6181, 112.454),
        ("芜湖", 31.3529, 118.433), ("桂林", 25.2736, 110.29), ("三亚", 18.2528, 109.5119),
        ("吉林", 43.8379, 126.5496), ("香港", 22.3193, 114.1694), ("澳门", 22.1987, 113.5439),
        ("台北", 25.033, 121.5654),
    };

    /// <summary>
    /// Lower-case pinyin and English keys compared case-insensitively; several cities have two
    /// spellings.
    /// </summary>
    private static readonly (string Alias, string City)[] Aliases =
    {
        ("beijing", "北京"), ("shanghai", "上海"), ("shenzhen", "深圳"), ("guangzhou", "广州"),
        ("hangzhou", "杭州"), ("chengdu", "成都"), ("nanjing", "南京"), ("wuhan", "武汉"),
        ("xian", "西安"), ("xi'an", "西安"), ("chongqing", "重庆"), ("tianjin", "天津"),
        ("suzhou", "苏州"), ("qingdao", "青岛"), ("dalian", "大连"), ("xiamen", "厦门"),
        ("kunming", "昆明"), ("changsha", "长沙"), ("zhengzhou", "郑州"), ("hefei", "合肥"),
        ("fuzhou", "福州"), ("jinan", "济南"), ("shenyang", "沈阳"), ("harbin", "哈尔滨"),
        ("changchun", "长春"), ("hong kong", "香港"), ("hongkong", "香港"), ("taipei", "台北"),
        ("macau", "澳门"), ("macao", "澳门"),
    };
}
