// Stand-in for Navisworks Search: conditions on an item's categories and properties, over a selection and its descendants.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Navisworks.Api
{
    [Flags]
    public enum SearchLocations { None = 0, Self = 1, Descendants = 2, DescendantsAndSelf = 3 }

    public class SearchCondition
    {
        readonly Func<ModelItem, VariantData, bool> test;
        readonly VariantData value;

        SearchCondition(Func<ModelItem, VariantData, bool> test, VariantData value)
        {
            this.test = test;
            this.value = value;
        }

        public static SearchCondition HasCategoryByName(string category) =>
            new SearchCondition((item, v) => item.PropertyCategories.Any(c => c.Name == category), null);

        public static SearchCondition HasPropertyByName(string category, string property) =>
            ByProperty(c => c.Name == category, p => p.Name == property);

        public static SearchCondition HasPropertyByDisplayName(string category, string property) =>
            ByProperty(c => c.DisplayName == category, p => p.DisplayName == property);

        static SearchCondition ByProperty(Func<PropertyCategory, bool> category, Func<DataProperty, bool> property) =>
            new SearchCondition((item, v) => item.PropertyCategories.Where(category).SelectMany(c => c.Properties)
                .Any(p => property(p) && (v == null || p.Value.IsEqualTo(v))), null);

        public SearchCondition EqualValue(VariantData value) => new SearchCondition(test, value);

        internal bool Matches(ModelItem item) => test(item, value);
    }

    /// <summary>Conditions within a group must all hold; an item matches when one group holds.</summary>
    public class SearchConditionCollection
    {
        readonly List<List<SearchCondition>> groups = new List<List<SearchCondition>>();

        public void Add(SearchCondition condition)
        {
            if (groups.Count == 0)
                groups.Add(new List<SearchCondition>());
            groups[groups.Count - 1].Add(condition);
        }

        public void AddGroup(IEnumerable<SearchCondition> conditions) => groups.Add(conditions.ToList());

        internal bool Matches(ModelItem item) => groups.Count == 0 || groups.Any(g => g.All(c => c.Matches(item)));
    }

    public class Selection
    {
        internal List<ModelItem> Items { get; } = new List<ModelItem>();
        internal bool All { get; private set; }

        public void CopyFrom(IEnumerable<ModelItem> items)
        {
            All = false;
            Items.Clear();
            Items.AddRange(items);
        }

        public void SelectAll() => All = true;
    }

    public class Search
    {
        public SearchConditionCollection SearchConditions { get; } = new SearchConditionCollection();
        public Selection Selection { get; } = new Selection();
        public SearchLocations Locations { get; set; } = SearchLocations.DescendantsAndSelf;

        IEnumerable<ModelItem> Candidates(Document document)
        {
            var start = Selection.All ? document.Models.Select(m => m.RootItem) : Selection.Items;
            foreach (var item in start)
                foreach (var d in item.DescendantsAndSelf())
                    if (d == item ? (Locations & SearchLocations.Self) != 0 : (Locations & SearchLocations.Descendants) != 0)
                        if (SearchConditions.Matches(d))
                            yield return d;
        }

        public ModelItemCollection FindAll(Document document, bool synchronous)
        {
            var result = new ModelItemCollection();
            result.CopyFrom(Candidates(document));
            return result;
        }

        public ModelItem FindFirst(Document document, bool synchronous) => Candidates(document).FirstOrDefault();
    }
}
