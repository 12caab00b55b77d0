/*
 * Turns a nonzero native result code into an exception that keeps the code in its public Result
 * field. Assert throws when no message is given and takes the error text from Api.getLastPSAError;
 * constructors without a result code set Fail.
 */
using System;
using System.Runtime.Serialization;


namespace Calrefen.FullPage
{
    /// <exclude />
    #pragma warning disable 1591
    public class PsaException : Exception, ISerializable
    {
        public Result Result;


        public PsaException()
        {
            Result = Result.Fail;
        }


        public PsaException(string message)
            : base(message)
        {
            Result = Result.Fail;
        }


        /// <summary>
        /// A null message falls back to the result's name, from result.ToString().
        /// </summary>
        public PsaException(Result result, string message = null)
            : base(message == null ? result.ToString() : message)
        {
            Result = result;
        }


        public PsaException(string message, PsaException inner)
            : base(message, inner)
        {
            Result = Result.Fail;
        }


        protected PsaException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // Result is not read from info here, so a deserialized exception always reports Fail.
            Result = Result.Fail;
        }


        /// <exclude />
        public static void Assert(int result, string message = null)
        {
            // Zero counts as success, so Assert returns without throwing.
            if (result != 0)
            {
                if (message == null)
                {
                    var api_result = Result.Fail;
                    // The value left in api_result after this call is not used here.
                    message = Api.getLastPSAError(ref api_result);
                }

                // The raw int is cast straight to Result, so a code with no named member still
                // passes through.
                throw new PsaException((Result)result, message);
            }
        }
    }
}
