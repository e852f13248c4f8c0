namespace elrevex.onguard.data
{
    /// <summary>
    /// Codes of an alarm acknowledgement: the acknowledgement states passed in and the server's
    /// return value, which is zero on success.
    /// </summary>
    public class Alarm
    {
        public enum TAckStatus
        {
            NotAckable = 0,
            Acked = 1,
            AckWithText = 2
        }

        public enum TParamReturnValue
        {
            Success = 0
        }
    }
}
