/*
 * Converts hybrid index formulas between an id form, where each bracketed token holds a market
 * index id, and a name form, where it holds the index name, and tests name-form formulas by
 * evaluating them with random values. The constructor loads every market index once and rewrites
 * each hybrid's stored definition into name form in memory. That rewrite is what lets
 * ReplaceHybridsWithNormalIndexes splice a hybrid's definition into another name-form formula. A
 * token may carry a postfix after a bullet, which every conversion keeps, and the day tags are
 * left alone except during testing.
 */
using System.Text.RegularExpressions;
using Fast.Database.Models;
using Flee.PublicTypes;
using Microsoft.EntityFrameworkCore;
using Fast.Logic.Valuation;

namespace Fast.Logic
{
    public partial class HybridIndexHelper
    {
        private readonly MyDbContext db;
        private readonly Dictionary<string, MarketIndex> allIndexesByName;
        private readonly Dictionary<int, MarketIndex> allIndexesById;
        /// <summary>
        /// Flee context used by EvaluateFormula. It is created once, with Math imported so formulas
        /// can call its static members such as Max or Round.
        /// </summary>
        readonly ExpressionContext expressionContext;

        private const string bulletSymbol = "•";

        /// <summary>
        /// Day-count variables that every conversion skips and that TestFormula replaces with
        /// random day numbers.
        /// </summary>
        private HashSet<string> hybridVariableTags = ["[BD1]", "[BD2]", "[BDT]"];


        /// <summary>
        /// Matches an opening bracket, a run of characters other than '[', then a closing bracket,
        /// so each match is one token such as [12] or [12•Daily].
        /// </summary>
        [GeneratedRegex(@"\[[^\[]*\]")]
        private static partial Regex BracketPatternMatcher();

        public HybridIndexHelper(MyDbContext context)
        {
            db = context;

            expressionContext = new();
            expressionContext.Imports.AddType(typeof(Math));

            // Read without change tracking, so the context does not track the in-memory rewrites
            // of definitions below.
            List<MarketIndex> dbAllMarketIndices = db.MarketIndices.AsNoTracking().ToList();

            // Both dictionaries hold the same MarketIndex objects, so a definition rewritten
            // through one is seen through the other. ToDictionary throws if two indexes share an
            // id or a name, and null names count as empty.
            allIndexesByName = dbAllMarketIndices.ToDictionary(x => x.Name ?? "");
            allIndexesById = dbAllMarketIndices.ToDictionary(x => x.Id);

            foreach (MarketIndex mi in allIndexesByName.Values)
            {
                if (mi.IndexTypeId == (int)PriceIndexTypes.Hybrid)
                {
                    if (!string.IsNullOrWhiteSpace(mi.HybridIndexDefinition))
                    {
                        // Matches come from the definition as it was before any Replace, so tokens
                        // are still read in id form while the property is being rewritten.
                        Match match = BracketPatternMatcher().Match(mi.HybridIndexDefinition);
                        while (match.Success)
                        {
                            if (hybridVariableTags.Contains(match.Value))
                            {
                                match = match.NextMatch();
                                continue;
                            }
                            string formulateText = match.Value;
                            string strippedFtext = Util.String.StripBrackets(formulateText);
                            int miId;
                            string postfix = "";

                            // A token such as [12•Daily] splits into id 12 and postfix Daily, and
                            // only the first two parts are read. A non-numeric id makes int.Parse
                            // throw.
                            if (strippedFtext.Contains(bulletSymbol))
                            {
                                miId = int.Parse(strippedFtext.Split(bulletSymbol)[0]);
                                postfix = strippedFtext.Split(bulletSymbol)[1];
                            }
                            else
                            {
                                miId = int.Parse(strippedFtext);
                            }

                            if (allIndexesById.ContainsKey(miId))
                            {
                                string newId = allIndexesById[miId]?.Name ?? "";
                                string newFullText = string.IsNullOrWhiteSpace(postfix) ? newId : $"{newId}{bulletSymbol}{postfix}";
                                string replacement = $"[{newFullText}]";

                                // Replace changes every copy of the token at once, so an id used
                                // twice is renamed on its first match and the later match has
                                // nothing left to replace.
                                mi.HybridIndexDefinition = mi.HybridIndexDefinition.Replace(formulateText, replacement);
                            }
                            else
                            {
                                // One unknown id in any hybrid definition makes the whole
                                // constructor throw.
                                throw new($"Hybrid index {{{mi.Name}}} is invalid. Index ID [{miId}] was not found.");
                            }

                            match = match.NextMatch();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Id form to name form. For example, [12•Daily]*2, with index 12 named Gas, becomes
        /// [Gas•Daily]*2. Blank input is returned as given, and an unknown id throws.
        /// </summary>
        public string GetFormulaWithNames(string formulaWithIds)
        {
            string r = formulaWithIds;

            if (!string.IsNullOrWhiteSpace(formulaWithIds))
            {
                Match match = BracketPatternMatcher().Match(formulaWithIds);
                while (match.Success)
                {
                    if (hybridVariableTags.Contains(match.Value))
                    {
                        match = match.NextMatch();
                        continue;
                    }
                    string formulateText = match.Value;
                    string strippedFtext = Util.String.StripBrackets(formulateText);
                    int miId;
                    string postfix = "";

                    if (strippedFtext.Contains(bulletSymbol))
                    {
                        miId = int.Parse(strippedFtext.Split(bulletSymbol)[0]);
                        postfix = strippedFtext.Split(bulletSymbol)[1];
                    }
                    else
                    {
                        miId = int.Parse(strippedFtext);
                    }

                    if (allIndexesById.ContainsKey(miId))
                    {
                        string miName = allIndexesById[miId]?.Name ?? "";
                        string miFullName = string.IsNullOrWhiteSpace(postfix) ? miName : $"{miName}{bulletSymbol}{postfix}";
                        string replacement = $"[{miFullName}]";

                        r = r.Replace(formulateText, replacement);
                    }
                    else
                    {
                        throw new($"Hybrid index formula {{{formulaWithIds}}} is invalid. Index ID [{miId}] was not found.");
                    }

                    match = match.NextMatch();
                }
            }

            return r;
        }

        /// <summary>
        /// Gathers the PriceDetermination text of each referenced index in token order and skips
        /// blank ones. The texts are joined with "; ", an index used twice is listed twice, and no
        /// usable text gives an empty result.
        /// </summary>
        public string GetHybridDetermination(string formulaWithIds)
        {
            string r = "";
            List<string> dtrs = [];

            if (!string.IsNullOrWhiteSpace(formulaWithIds))
            {
                Match match = BracketPatternMatcher().Match(formulaWithIds);
                while (match.Success)
                {
                    if (hybridVariableTags.Contains(match.Value))
                    {
                        match = match.NextMatch();
                        continue;
                    }
                    string formulateText = match.Value;
                    string strippedFtext = Util.String.StripBrackets(formulateText);
                    int miId;

                    //get the index by looking at the label left of the postfix
                    if (strippedFtext.Contains(bulletSymbol))
                    {
                        miId = int.Parse(strippedFtext.Split(bulletSymbol)[0]);
                    }
                    else
                    {
                        miId = int.Parse(strippedFtext);
                    }


                    if (allIndexesById.ContainsKey(miId))
                    {
                        string dtr = allIndexesById[miId].PriceDetermination;
                        if (!string.IsNullOrWhiteSpace(dtr))
                        {
                            dtrs.Add(dtr);
                        }
                    }
                    else
                    {
                        throw new($"Hybrid index formula {{{formulaWithIds}}} is invalid. Index ID [{miId}] was not found.");
                    }

                    match = match.NextMatch();
                }
            }

            if (dtrs.Any())
            {
                r = string.Join("; ", dtrs);
            }

            return r;
        }

        /// <summary>
        /// Name form to id form, the reverse of GetFormulaWithNames. Lookups use the dictionary's
        /// default case-sensitive comparer, so a name that differs only in case throws as not
        /// found.
        /// </summary>
        public string GetFormulaWithIds(string formulaWithNames)
        {
            string r = formulaWithNames;

            if (!string.IsNullOrWhiteSpace(formulaWithNames))
            {
                Match match = BracketPatternMatcher().Match(formulaWithNames);
                while (match.Success)
                {
                    if (hybridVariableTags.Contains(match.Value))
                    {
                        match = match.NextMatch();
                        continue;
                    }
                    string formulateText = match.Value;
                    string strippedFtext = Util.String.StripBrackets(formulateText);
                    string miName;
                    string postfix = "";

                    if (strippedFtext.Contains(bulletSymbol))
                    {
                        miName = strippedFtext.Split(bulletSymbol)[0];
                        postfix = strippedFtext.Split(bulletSymbol)[1];
                    }
                    else
                    {
                        miName = strippedFtext;
                    }

                    if (allIndexesByName.ContainsKey(miName))
                    {
                        int miId = allIndexesByName[miName].Id;
                        string fullMiId = string.IsNullOrWhiteSpace(postfix) ? miId.ToString() : $"{miId.ToString()}{bulletSymbol}{postfix}";
                        string replacement = $"[{fullMiId}]";

                        r = r.Replace(formulateText, replacement);
                    }
                    else
                    {
                        throw new($"Hybrid index formula {{{formulaWithNames}}} is invalid. Index name [{miName}] was not found.");
                    }

                    match = match.NextMatch();
                }
            }

            return r;
        }


        /// <summary>
        /// Expands hybrids into their underlying indexes, replaces each distinct token with a
        /// random value, evaluates the result and reports the steps in Message. Any exception,
        /// including an empty formula, an unknown name or a syntax error, is caught and returned as
        /// IsValid false with its text.
        /// </summary>
        public HybridFormulaResult TestFormula(string formulaWithNames)
        {
            HybridFormulaResult r = new HybridFormulaResult();

            try
            {
                List<TestIndex> usedIndices = [];
                // Holds the token names already substituted, day tags included, so each distinct
                // name gets one value.
                HashSet<string> usedMarketIndexNames = [];

                string subFormula = ReplaceHybridsWithNormalIndexes(formulaWithNames);

                string valuedFormula = subFormula;

                //create 3 random day testing variables
                int bdt = GetRandomDays(2, 31); //not zero based
                int bd1 = GetRandomDays(1, bdt - 1); //not zero based
                int bd2 = bdt - bd1; //not zero based

                // The blank check looks at the input, but tokens are taken from the expanded
                // formula, which may contain indexes the input only reached through a hybrid.
                if (!string.IsNullOrWhiteSpace(formulaWithNames))
                {
                    Match match = BracketPatternMatcher().Match(subFormula);
                    while (match.Success)
                    {
                        if (hybridVariableTags.Contains(match.Value))
                        {
                            string variableFullMatch = match.Value;
                            string strippedText = Util.String.StripBrackets(variableFullMatch);

                            // Replace swaps every copy at once, so a name seen again is skipped
                            // and keeps the value already written in.
                            if (!usedMarketIndexNames.Contains(strippedText))
                            {
                                //create variable name driven test values
                                double testValue = 0;
                                if (strippedText == "BD1")
                                {
                                    testValue = bd1;
                                }
                                else if (strippedText == "BD2")
                                {
                                    testValue = bd2;
                                }
                                else if (strippedText == "BDT")
                                {
                                    testValue = bdt;
                                }

                                TestIndex usedIndex = new TestIndex()
                                {
                                    Name = strippedText,
                                    TestValue = testValue,
                                };
                                usedIndices.Add(usedIndex);

                                valuedFormula = valuedFormula.Replace(variableFullMatch, usedIndex.TestValue.ToString());

                                usedMarketIndexNames.Add(strippedText);
                            }

                            match = match.NextMatch();
                            continue;
                        }

                        string formulateText = match.Value;
                        string strippedFtext = Util.String.StripBrackets(formulateText);

                        string miName;
                        string postfix = "";

                        if (strippedFtext.Contains(bulletSymbol))
                        {
                            miName = strippedFtext.Split(bulletSymbol)[0];
                            postfix = strippedFtext.Split(bulletSymbol)[1];
                        }
                        else
                        {
                            miName = strippedFtext;
                        }


                        if (allIndexesByName.ContainsKey(miName))
                        {
                            // The postfix is part of the key, so [Gas] and [Gas•Daily] get
                            // separate random prices.
                            string fullName = string.IsNullOrWhiteSpace(postfix) ? miName : $"{miName}{bulletSymbol}{postfix}";

                            if (!usedMarketIndexNames.Contains(fullName))
                            {
                                TestIndex usedIndex = new TestIndex()
                                {
                                    Name = fullName,
                                    TestValue = GetRandomPrice(),
                                };
                                usedIndices.Add(usedIndex);


                                valuedFormula = valuedFormula.Replace(formulateText, usedIndex.TestValue.ToString());

                                usedMarketIndexNames.Add(fullName);
                            }
                        }
                        else
                        {
                            throw new("Index with name [" + miName + "] was not found.");
                        }

                        match = match.NextMatch();
                    }
                }

                // Rounded to 10 decimal places, with halves away from zero, before it goes into
                // the message.
                double result = EvaluateFormula(valuedFormula);
                result = Math.Round(result, 10, MidpointRounding.AwayFromZero);

                string message = "Test Succeeded";
                message += Environment.NewLine + "The formula tested: " + subFormula;

                if (usedIndices.Any())
                {
                    message += Environment.NewLine + "Random index price values used:";
                    foreach (TestIndex used in usedIndices)
                    {
                        message += Environment.NewLine + used.Name + " = " + used.TestValue.ToString();
                    }
                }

                message += Environment.NewLine + "The formula with values: " + valuedFormula;
                message += Environment.NewLine + "Result = " + result;

                r.Message = message;
                r.IsValid = true;
            }
            catch (Exception ex)
            {
                r.IsValid = false;

                // The original name-form input is quoted, not the expanded formula.
                string message = "Hybrid index formula {" + formulaWithNames + "} is invalid. ";
                message += Environment.NewLine + Util.String.GetExceptionMessage(ex);

                r.Message = message;
            }

            return r;
        }

        /// <summary>
        /// Replaces each hybrid token with its name-form definition in parentheses, keeping any
        /// postfix after the bullet. It then calls itself on the result, so hybrids inside that
        /// definition are expanded too. For example, [H]*2, with H defined as [Gas]+[Oil], becomes
        /// ([Gas]+[Oil])*2. Tokens for ordinary indexes are left for TestFormula to price, and an
        /// unknown name throws.
        /// </summary>
        private string ReplaceHybridsWithNormalIndexes(string formulaWithNames)
        {
            if (!string.IsNullOrWhiteSpace(formulaWithNames))
            {
                Match match = BracketPatternMatcher().Match(formulaWithNames);
                while (match.Success)
                {
                    if (hybridVariableTags.Contains(match.Value))
                    {
                        match = match.NextMatch();
                        continue;
                    }
                    string formulateText = match.Value;
                    string strippedFtext = Util.String.StripBrackets(formulateText);

                    string miName;
                    string postfix = "";

                    if (strippedFtext.Contains(bulletSymbol))
                    {
                        miName = strippedFtext.Split(bulletSymbol)[0];
                        postfix = strippedFtext.Split(bulletSymbol)[1];
                    }
                    else
                    {
                        miName = strippedFtext;
                    }

                    if (allIndexesByName.ContainsKey(miName))
                    {
                        MarketIndex mi = allIndexesByName[miName];

                        if (mi.IndexTypeId == (int)PriceIndexTypes.Hybrid)
                        {
                            string newMiText = string.IsNullOrWhiteSpace(postfix) ? $"({mi.HybridIndexDefinition})" : $"({mi.HybridIndexDefinition}){bulletSymbol}{postfix}";

                            formulaWithNames = formulaWithNames.Replace(formulateText, newMiText);
                            // The loop then carries on with matches from the string as it was
                            // before this replacement.
                            formulaWithNames = ReplaceHybridsWithNormalIndexes(formulaWithNames);
                        }
                    }
                    else
                    {
                        throw new($"Hybrid index formula {{{formulaWithNames}}} is invalid. Index with name [{miName}] was not found.");
                    }

                    match = match.NextMatch();
                }
            }

            return formulaWithNames;
        }

        private double EvaluateFormula(string formula)
        {
            // The starting value is never returned, because the method either evaluates or throws.
            double r = -99999;

            if (!string.IsNullOrWhiteSpace(formula))
            {
                // Compiles the text as a Flee expression typed as double; syntax errors throw here
                // and reach the catch in TestFormula.
                IGenericExpression<double> expression = expressionContext.CompileGeneric<double>(formula);

                r = expression.Evaluate();
            }
            else
            {
                throw new("The formula is empty.");
            }

            return r;
        }

        private static int GetRandomDays(int min, int max)
        {
            Random rnd = new Random();

            // Random.Next excludes its upper bound, so the +1 makes max inclusive:
            // GetRandomDays(2, 31) returns 2 through 31.
            int r = rnd.Next(min, max + 1);

            return r;
        }

        private static double GetRandomPrice()
        {
            Random rnd = new Random();

            // Next(0, 100) gives 0 to 99, so prices run from 1.01 to 10.91 in steps of 0.1; for
            // example, 37 gives 4.71.
            double r = (rnd.Next(0, 100) / 10.0) + 1.01;

            r = Math.Round(r, 2, MidpointRounding.AwayFromZero);

            return r;
        }
        /// <summary>
        /// One substituted token and its value, as listed in the test message.
        /// </summary>
        private class TestIndex
        {
            public double TestValue;
            public string Name = "";
        }
    }

    /// <summary>
    /// Result returned by TestFormula, which never sets HybridIndexId.
    /// </summary>
    public class HybridFormulaResult
    {
        public string Message = "";
        public int HybridIndexId;
        public bool IsValid;
    }
}
