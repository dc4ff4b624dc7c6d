// MainWindow partials call the localizer under the short name Loc.
global using Loc = TelraNia.Localizer;
