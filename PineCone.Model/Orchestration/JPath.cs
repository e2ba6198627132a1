/*
 * Pairs a JSON value with a JSON expression; conditions use it for both operands.
 */
using Newtonsoft.Json.Linq;

namespace PineCone.Model.Orchestration
{
    public class JPath
    {
        public string JsonValue { get; set; }
        public string JsonExpression { get; set; }

    }
}
