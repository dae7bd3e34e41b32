namespace VoipLiteUtilities.Models.Network
{
    /// <summary>
    /// Receives the reply of a request sent by HttpRequest: OnResponse for the default (Windows
    /// Runtime) stack, OnResponse2 for System.Net.Http. The response is null when every try failed.
    /// </summary>
    public interface IResponseHandler
    {
        void OnResponse(HttpHead head, Windows.Web.Http.HttpResponseMessage responseMsg);

        void OnResponse2(HttpHead head, System.Net.Http.HttpResponseMessage responseMsg);
    }
}
