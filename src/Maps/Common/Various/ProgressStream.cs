/*
 * Wraps a stream and raises ProgressChanged with a whole percentage each time a Read pushes
 * Position/Length past the highest percentage reported so far. Another thread can call Cancel,
 * after which the next Read throws.
 */
namespace Maps.Common.Various
{
    using System;
    using System.ComponentModel;
    using System.IO;

    public class ProgressStream : StreamDecorator
    {
        public event ProgressChangedEventHandler ProgressChanged;

        private int lastProgress;        
        private object syncObject = new object();
        private bool cancel;        

        public ProgressStream(Stream stream)
            : base(stream)
        {
            lastProgress = 0;            
            cancel = false;
        }

        public void Cancel()
        {
            lock (syncObject)
            {
                cancel = true;
            }
        }        

        public override int Read(byte[] buffer, int offset, int count)
        {
            lock (syncObject)
            {
                // Cancel only takes effect at the next Read, so a read already under way
                // completes.
                if (cancel)
                {
                    throw new Exception("Cancelled by user");
                }
            }

            int bytesRead = base.Read(buffer, offset, count);
            // The percentage is truncated: Position 1010 of Length 2000 gives 50. Because
            // lastProgress only rises, seeking backwards or rereading raises no events until the
            // old maximum is passed.
            int progress = (int)(Position * 100.0 / Length);
            if (progress > lastProgress && (ProgressChanged != null))
            {
                lastProgress = progress;
                ProgressChanged(this, new ProgressChangedEventArgs(lastProgress, null));
            }
            return bytesRead;
        }
    }
}
