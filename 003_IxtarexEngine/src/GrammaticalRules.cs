/*
 * An ordered list of string-rewriting rules, applied in turn so each rule sees the previous rule's
 * output; Add enables collection-initializer syntax.
 */
using System.Collections;
using System.Collections.Generic;

namespace Ixtarex.Engine
{
	public class GrammaticalRules : IEnumerable<IGramticalRule>
	{
		public List<IGramticalRule> Rules { get; private set; } = new List<IGramticalRule>();
		public void Add(IGramticalRule rule)
		{
			Rules.Add(rule);
		}

		public string ApplyRules(string str)
		{
			// Null or empty input is returned unchanged without running any rule.
			if (string.IsNullOrEmpty(str))
				return str;

			foreach (var rule in Rules)
			{
				str = rule.ApplyRule(str);
			}

			return str;
		}

		public IEnumerator<IGramticalRule> GetEnumerator()
		{
			foreach (var rule in Rules)
			{
				yield return rule;
			}
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
