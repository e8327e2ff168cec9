/*
 * Prints GetString's result for the first command-line argument, so running without one throws.
 */
#:project ../ClassLibrary1/ClassLibrary1.csproj

System.Console.WriteLine(ClassLibrary1.Utilities2.GetString(args[0]));
