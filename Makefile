# Builds the library, the stand-ins and the tests, then runs every test.
test:
	dotnet test tests
