// The table code uses the column alignment declared with the formatted-text code.
global using ColumnAlignment = FinalDays.Client.Services.FormattedText.ColumnAlignment;
