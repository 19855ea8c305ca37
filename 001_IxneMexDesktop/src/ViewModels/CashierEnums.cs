namespace IxneMex.Desktop.ViewModels;

/// <summary>The till's working panel; None is the sale itself, with no panel over it.</summary>
public enum CashierPanel { None = 0, OpenShift, CloseShift, Pay, Customer, Return, Approval, Search, Variant, Quick, Held }

/// <summary>What the till's status bar is saying.</summary>
public enum BarState { Idle = 0, Ok, Warn, Error, Prompt }

/// <summary>How a manager approves: by card and PIN (the default) or by user name and password.</summary>
public enum ApprovalMode { Card = 0, Password }
