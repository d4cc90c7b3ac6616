namespace LedProjekt.App.FxControl {
    
    
    /// <summary>
    /// IHostedEffect
    /// </summary>
    public interface IHostedEffect : LedProjekt.Core.Effects.IEffect, System.IDisposable {
        
        /// <summary>
        /// Lifecycle-Hook: wird aufgerufen, bevor der Effect gestartet wird.
        /// </summary>
        void OnStarted();
        
        /// <summary>
        /// Lifecycle-Hook: wird aufgerufen, nachdem der Effect gestoppt wurde.
        /// </summary>
        void OnStopped();
    }
}
