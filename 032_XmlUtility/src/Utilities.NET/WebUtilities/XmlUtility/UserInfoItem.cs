namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility
{
    /// <summary>A console user as the command processor describes it.</summary>
    public class UserInfoItem
    {
        public string Id;
        public string Mail;
    }
}
