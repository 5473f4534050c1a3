/*
 * Holds parsed templates by Id in the TemplateCache of the process-wide TemplateManager.
 * TemplateLoader fills that cache as CensusItemLoader hands it census items on its background
 * thread. For each item it either removes the template, when the item is archived, or replaces it
 * with the newly read file.
 */
using System.Collections.Generic;
using com.garrarel.snowstorm.template;
using com.garrarel.snowstorm.versioning.census;
using com.garrarel.snowstorm.versioning.loaders;
using allalor.common.patterns;
using Newtonsoft.Json.Linq;

namespace com.garrarel.snowstorm.template
{
    public class Template
    {
        public string Id;
        public JObject Data;
    }

    public class TemplateCache
    {
        public readonly Dictionary<string, Template> Cache = new Dictionary<string, Template>();
    }

    public class TemplateManager
    {
        public readonly TemplateCache TemplateCache = new TemplateCache();
    }
}

namespace com.garrarel.snowstorm.template.loaders
{
    // Loads templates/V<Version>/<Id>.json into the template cache; an archived item leaves it instead.
    public class TemplateLoader : CensusItemLoader<Template>
    {
        protected override Template LoadItem(CensusItem item, JSONLoader jsonLoader)
        {
            Dictionary<string, Template> cache = Singleton<TemplateManager>.Instance.TemplateCache.Cache;
            if (item.Archived)
            {
                cache.Remove(item.Id);
                // Null tells CensusItemLoader not to call the item-loaded callback.
                return null;
            }

            JToken data = jsonLoader.Load(string.Format("templates/V{0}/{1}.json", item.Version, item.Id));
            // A file whose top level is not a JSON object throws InvalidCastException here;
            // CensusItemLoader logs it and sets Success false.
            Template template = new Template { Id = item.Id, Data = (JObject)data };
            cache[item.Id] = template;
            return template;
        }
    }
}
