/*
 * Immutable pairing of a stat's API id string with its StatValueType.
 */
namespace FinalDays.Common.Models.Stats
{
    public class StatDetail
    {
        public string ApiId { get; }

        public StatValueType ValueType { get; }

        public StatDetail(string apiId, StatValueType valueType)
        {
            ApiId = apiId;

            ValueType = valueType;
        }
    }
}
