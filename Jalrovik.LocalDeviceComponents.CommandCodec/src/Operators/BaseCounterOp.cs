namespace Jalrovik.LocalDeviceComponents.CommandCodec.Operators
{
    /// <summary>
    /// Base class for page counters read from object replies: the counter is the object's value,
    /// or for logic type 1 the sum of the values of all the replies.
    /// </summary>
    public abstract class BaseCounterOp : BaseOperator
    {
        public override string GetValue(string response, int index)
        {
            string[] responseItems = BaseOperator.SeparateResponses(response);
            if (responseItems.Length < 1)
            {
                throw new UnexpectedResponseException(CleanUpResponse(response));
            }

            long counter = 0;
            int count = _logicType == 1 ? responseItems.Length : 1;
            for (int item = 0; item < count; item++)
            {
                int i = 0;
                int scope = 0;
                string oidValue = string.Empty;
                string type = string.Empty;
                SplitResponse(responseItems[item], ref i, ref scope, ref oidValue, ref type);

                long value;
                if (!long.TryParse(oidValue, out value))
                {
                    throw new UnexpectedResponseException(CleanUpResponse(responseItems[item]));
                }
                counter += value;
            }

            ClearError();
            return counter.ToString();
        }
    }
}
