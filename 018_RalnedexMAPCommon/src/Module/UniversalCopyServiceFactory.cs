namespace Ralnedex.MAP.Common.Module
{
    #region

    using System;
    using System.Runtime.Remoting.Lifetime;

    using Ralnedex.MAP.Common.Infrastructure;

    #endregion

    /// <summary>
    ///     Wrapper class to deal with secure Remoting of <see cref="UniversalCopyService" />
    /// </summary>
    public class UniversalCopyServiceFactory : Disposable
    {
        #region Fields

        /// <summary>
        ///     Remoting Client sponsor.
        /// </summary>
        private ClientSponsor _sponsor;

        private UniversalCopyService _ucs;

        #endregion

        #region Public Methods and Operators

        /// <summary>
        ///     Leverages AppDomains create <see cref="UniversalCopyService" /> Instance.
        /// </summary>
        /// <param name="appDomain">AppDomain containing <see cref="UniversalCopyService" /></param>
        /// <returns>new AppDomain instance of <see cref="UniversalCopyService" /></returns>
        public IUniversalCopyService GetUniversalCopyService(AppDomain appDomain)
        {
            var type = typeof(UniversalCopyService);

            // The instance is built from this assembly's file path inside the given AppDomain, so
            // the returned reference is a proxy to that domain.
            var ucs = _ucs = (UniversalCopyService)appDomain.CreateInstanceFromAndUnwrap(type.Assembly.Location, type.FullName);

            _sponsor = new ClientSponsor();
            // Registering with a ClientSponsor renews the remote lease, so the proxy is not
            // disconnected while idle. Each call replaces _sponsor without closing the previous
            // one.
            _sponsor.Register(ucs);
            // Connect runs inside the target AppDomain, with the default URL and service name.
            ucs.Connect();
            return ucs;
        }

        #endregion

        protected override void DisposeCore()
        {
            
            // Exceptions during unregistering or closing are swallowed, so disposal never throws.
            try
            {
                if (_sponsor != null)
                {
                    if (_ucs != null)
                    {
                        _sponsor.Unregister(_ucs);
                    }

                    // Closing the sponsor stops lease renewal for every object registered with it.
                    _sponsor.Close();
                    _sponsor = null;
                }

                _ucs = null;
            }
            catch (Exception)
            {


            }
        }
    }
}
