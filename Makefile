# Builds the library, the stand-ins and the tests, then runs every test.
test:
	mkdir -p build
	gcc -shared -fPIC -Wall -o build/libmodemlines.so stubs/modemlines.c -ldl
	LD_PRELOAD=$(CURDIR)/build/libmodemlines.so dotnet test tests
