global using static QuaviBex.RevitCommon.ElementIdExtensions;
