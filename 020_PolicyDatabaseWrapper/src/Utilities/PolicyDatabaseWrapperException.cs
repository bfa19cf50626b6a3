using System;

namespace AlmeZo.CALLEDOR.Utilities.PolicyDatabaseWrapper
{
    /// <summary>A policy stored procedure that returned a failure code.</summary>
    public class PolicyDatabaseWrapperException : Exception
    {
        public PolicyDatabaseWrapperException(string message, int errorCode) : base(message)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; private set; }
    }

    /// <summary>The answer of a check to the policy pages: 1 when the check found something (e.g. an entity in another scope).</summary>
    public class ActionResult
    {
        public ActionResult(int result)
        {
            Result = result;
        }

        public int Result { get; set; }
    }

    /// <summary>What a product server answered to a policy command: its error code ("0" done, "500" failed with a message).</summary>
    public class ProductServerResult
    {
        public string errCode;
        public string message;
    }
}
