/*
 * Speaks text through Android `TextToSpeech`. The engine is created on the first call and starts
 * asynchronously, so that first text is spoken from `OnInit` once it reports success. Later calls
 * speak at once, flushing anything still queued.
 */
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Speech.Tts;
using Java.Util;


namespace SolvaLin.Droid.Class
{
    public class TextToSpeechImplementation : Java.Lang.Object, TextToSpeech.IOnInitListener
    {
        TextToSpeech speaker;
        string toSpeak;

        public void Speak(string text, Context context)
        {
            // Stored so `OnInit` can speak it; a second call before initialisation finishes
            // replaces the text.
            toSpeak = text;
            if (speaker == null)
            {
                speaker = new TextToSpeech(context, this);
            }
            else
            {
                speaker.Speak(toSpeak, QueueMode.Flush, null, null);
            }
        }

        #region IOnInitListener implementation
        public void OnInit(OperationResult status)
        {
            if (status.Equals(OperationResult.Success))
            {
                // UK English is set only when initialisation succeeds; on failure the pending text
                // is not spoken.
                speaker.SetLanguage(Locale.Uk);
                speaker.Speak(toSpeak, QueueMode.Flush, null, null);
            }
        }

        #endregion
    }
}
