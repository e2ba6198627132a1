/*
 * Orchestration status values and step conditions: a condition compares two JPath operands with a
 * string operator, and steps carry lists of condition groups.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace PineCone.Model.Orchestration
{
    public enum  Status
    {
        None,
        Started,
        Failed,
        TimedOut,
        Succeeded
    }

    public class Condition
    {
        public JPath Lhs { get; set; }

        public string Operator { get; set; }

        public JPath Rhs { get; set; }
    }

    public class ConditionGroup
    {
        public  List<Condition> Conditions { get; set; }
    }
    
}
