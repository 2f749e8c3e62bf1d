# Builds the library, the stand-ins and the tests, then runs every test.
test: stubs
	LD_PRELOAD=$(CURDIR)/build/libmodemlines.so dotnet test tests

stubs:
	mkdir -p build
	gcc -shared -fPIC -Wall -o build/libmodemlines.so stubs/modemlines.c -ldl
	gcc -shared -fPIC -Wall -Wno-unused-parameter -o build/libcoredll.so stubs/coredll.c
	cp build/libcoredll.so build/libcoredll.dll.so

.PHONY: test stubs
