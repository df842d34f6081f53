namespace TorveTra.Core;
