/*
 * Parses a comma-separated list of Tree=Sapling:Seed rules into a lookup keyed by tree prefab
 * name, using case-sensitive ordinal keys. A bad rule does not stop parsing: it is skipped and
 * described in Errors, so Parse returns a table every time and callers can report the problems.
 * Lookups then go through TryGet, which also accepts null.
 */
using System;
using System.Collections.Generic;

namespace LansaZo.Core
{
    // Соответствия деревьев, саженцев и семян.
    public sealed class ForestryEntry
    {
        public readonly string Tree;
        public readonly string Sapling;
        public readonly string Seed;

        public ForestryEntry(string tree, string sapling, string seed)
        {
            Tree = tree;
            Sapling = sapling;
            Seed = seed;
        }
    }

    public sealed class ForestryTable
    {
        public const string DefaultText =
            "Beech1=Beech_Sapling:BeechSeeds," +
            "Birch1=Birch_Sapling:BirchSeeds,Birch2=Birch_Sapling:BirchSeeds," +
            "Oak1=Oak_Sapling:Acorn," +
            "FirTree=FirTree_Sapling:FirCone,FirTree_big=FirTree_big_Sapling:FirConeFrost," +
            "Pinetree_01=PineTree_Sapling:PineCone";

        private readonly Dictionary<string, ForestryEntry> _byTree;

        /// <summary>
        /// Messages for rejected rules, in input order; the list is empty when every rule parsed.
        /// </summary>
        public readonly List<string> Errors;

        private ForestryTable(Dictionary<string, ForestryEntry> byTree, List<string> errors)
        {
            _byTree = byTree;
            Errors = errors;
        }

        public int Count { get { return _byTree.Count; } }

        public IEnumerable<ForestryEntry> Entries { get { return _byTree.Values; } }

        public bool TryGet(string treePrefab, out ForestryEntry entry)
        {
            // A null name returns false before reaching the dictionary, which would throw on a
            // null key.
            if (treePrefab != null && _byTree.TryGetValue(treePrefab, out entry))
            {
                return true;
            }
            entry = null;
            return false;
        }

        // Строка вида «Beech1=Beech_Sapling:BeechSeeds,Birch2=…».
        public static ForestryTable Parse(string text)
        {
            Dictionary<string, ForestryEntry> byTree = new Dictionary<string, ForestryEntry>(StringComparer.Ordinal);
            List<string> errors = new List<string>();
            if (!string.IsNullOrWhiteSpace(text))
            {
                foreach (string chunk in text.Split(','))
                {
                    string rule = chunk.Trim();
                    if (rule.Length == 0)
                    {
                        continue;
                    }
                    // The colon is searched for only after the equals sign. In
                    // "Oak1=Oak_Sapling:Acorn" equals is 4 and colon is 16, which gives tree Oak1,
                    // sapling Oak_Sapling and seed Acorn. A rule with no '=', or with '=' as its
                    // first character, is rejected.
                    int equals = rule.IndexOf('=');
                    int colon = equals < 0 ? -1 : rule.IndexOf(':', equals + 1);
                    if (equals <= 0 || colon < 0)
                    {
                        errors.Add("«" + rule + "»: нужен вид Дерево=Саженец:Семя");
                        continue;
                    }
                    string tree = rule.Substring(0, equals).Trim();
                    string sapling = rule.Substring(equals + 1, colon - equals - 1).Trim();
                    string seed = rule.Substring(colon + 1).Trim();
                    // Each part is trimmed again, so spaces around the separators are dropped. A
                    // seed that still holds ':' or '=' means the rule has extra separators, as in
                    // "A=B:C:D".
                    if (tree.Length == 0 || sapling.Length == 0 || seed.Length == 0 || seed.IndexOf(':') >= 0 || seed.IndexOf('=') >= 0)
                    {
                        errors.Add("«" + rule + "»: пустое имя или лишний разделитель");
                        continue;
                    }
                    // A repeated tree keeps its first rule; each later rule for it is only logged.
                    if (byTree.ContainsKey(tree))
                    {
                        errors.Add("«" + tree + "»: повтор, учтена первая запись");
                        continue;
                    }
                    byTree.Add(tree, new ForestryEntry(tree, sapling, seed));
                }
            }
            return new ForestryTable(byTree, errors);
        }

        /// <summary>
        /// Parsing an empty string gives a table with no entries and no errors.
        /// </summary>
        public static readonly ForestryTable Empty = Parse("");
    }
}
