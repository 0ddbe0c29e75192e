/*
 * Decides whether a reply from the unit is OK by its first word, compared regardless of case, and
 * keeps the raw text. Subclasses read their payload from after BaseIndex, the first space. Both
 * Validate methods throw InvalidResponseException when the status is not OK.
 */
using System;

namespace GarvoNo.Sdk
{
    internal class Response
    {
        private readonly int m_baseIndex;

        public bool IsOk { get; private set; }
        public string RawValue { get; private set; }

        protected int BaseIndex
        {
            get { return m_baseIndex; }
        }

        public Response(string connectionResult)
        {
            RawValue = connectionResult;

            // Gives -1 for a one-word reply such as "OK", and 2 for "ok FPS=25", whose status "ok"
            // still counts as OK. A null reply throws NullReferenceException here.
            m_baseIndex = connectionResult.IndexOf(' ');
            // A one-word reply is its status word alone.
            string responseValue = (m_baseIndex < 0 ? connectionResult : connectionResult.Substring(0, m_baseIndex)).Trim();
            if (responseValue.ToUpper() != "OK")
            {
                return;
            }
            IsOk = true;
        }

        public static void Validate(string connectionResult, string errorMessageIfNotOk)
        {
            var response = new Response(connectionResult);
            if (!response.IsOk)
            {
                throw new InvalidResponseException(errorMessageIfNotOk, connectionResult);
            }
        }

        public void Validate(string errorMessage)
        {
            if (!IsOk)
                throw new InvalidResponseException(errorMessage, RawValue);
        }
    }
}
