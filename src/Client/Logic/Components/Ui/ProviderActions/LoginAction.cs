using Shared.Client.App.Interfaces;
using Shared.Service.Exceptions;

namespace Shared.Client.Logic.Components.Ui.ProviderActions {
    public abstract class LoginAction : ProcessingAction, ILoginAction {
        public bool GoToLogin { get; private set; }
        public bool Authenticating { get => Processing; set => Processing = value; }

        /// <summary>
        /// GoToLogin is set before processing starts, so handlers see the value for this
        /// submission.
        /// </summary>
        public void SubmitWithLinks(bool goToLogin = false) {
            GoToLogin = goToLogin;
            SubmitWithProcessing();
        }

        /// <summary>
        /// This method is called from the plap loop when there is a response from the UI.
        /// This will always call <see cref="ServiceResponse"/> for further processing and then submit.
        /// </summary>
        /// <param name="configurationManager">The configurationManager from Plap loop</param>
        /// <exception cref="ServiceException">An exception might happen during processing with user input</exception>
        public void PlapResponse(IConfiguratorManager configurationManager) {
            // Subclasses must override ServiceResponse and call Submit. The base version throws,
            // and a login that is never submitted blocks.
            ServiceResponse(configurationManager);
        }
        
        /// <summary>
        /// This is the method that turns the LoginAction into Submitted state after processing.
        /// If this method never is called the login session will block forever.
        /// </summary>
        /// <param name="configurationManager">the configurationManager from the plap loop</param>
        /// <exception cref="ServiceException">An exception can be thrown during the process</exception>
        public virtual void ServiceResponse(IConfiguratorManager configurationManager) {
            // This is the default for providers that cannot answer from stored configuration.
            throw new ProviderNotSupportedException("Identity provider is not supported");
        }
    }
}
