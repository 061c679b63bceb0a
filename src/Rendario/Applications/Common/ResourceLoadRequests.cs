/*
 * Requests name a file, which loaders also use as the cache key. The event args carry a request
 * with its result, which ImageLoader leaves null when loading fails.
 */
using System;

namespace Rendario.Applications.Common
{
    public class LoadRequest
    {
        public LoadRequest(string filename)
        {
            this.Filename = filename;
        }

        public string Filename
        {
            get;
            private set;
        }
    }

    public class LoaderResultAvailableEventArgs<TRequest, TResult> : EventArgs
        where TRequest : LoadRequest
        where TResult : class 
    {
        public LoaderResultAvailableEventArgs(TRequest request, TResult result)
        {
            Request = request;
            Result = result;
        }

        public TRequest Request
        {
            get;
            private set;
        }

        public TResult Result
        {
            get;
            private set;
        }
    }

    /// <summary>
    /// Args raised by the non-generic Loader.
    /// </summary>
    public class LoaderResultAvailableEventArgs : LoaderResultAvailableEventArgs<LoadRequest, object>
    {
        public LoaderResultAvailableEventArgs(LoadRequest request, object result) : base(request, result) { }
    }

    /// <summary>
    /// Marks the requests that ImageLoader accepts; it adds nothing to LoadRequest.
    /// </summary>
    public class ImageLoadRequest : LoadRequest
    {
        public ImageLoadRequest(string filename) : base(filename) { }
    }
}
