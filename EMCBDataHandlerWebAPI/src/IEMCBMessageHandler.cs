/*
 * Receives decoded EMCB messages, one method per type; interval data carries no push ID.
 */
namespace EMCBDataHandler.Web.API
{
    public interface IEMCBMessageHandler
    {
        void HandleWaveform(string emcbID, string pushID, string data);
        void HandleFastRMS(string emcbID, string pushID, string data);
        void HandleIntervalData(string emcbID, string data);
    }
}
