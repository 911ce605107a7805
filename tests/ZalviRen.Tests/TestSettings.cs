// Each App (Redbox and OnRamp) replaces process-wide state (App.GetInstance, JsonConvert.DefaultSettings),
// so test classes run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
