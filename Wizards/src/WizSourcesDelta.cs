namespace Synopsis.Wizards {
    /// <summary>
    /// Signals for the sources page about whether the user currently has anything selected.
    /// </summary>
    public delegate void HasNoSelectionHandler();
    public delegate void HasSelectionHandler();
    /// <summary>
    /// Raised by InformationSources when a source is checked or unchecked.
    /// </summary>
    public delegate void SelectionChangedHandler();
}
