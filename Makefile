# Builds the library, the stand-ins and the tests, then runs every test.
test: all
	LD_PRELOAD=$(CURDIR)/build/libmodemlines.so dotnet test tests

all:
	mkdir -p build
	gcc -shared -fPIC -Wall -o build/libmodemlines.so stubs/modemlines.c -ldl
	gcc -shared -fPIC -Wall -Wno-unused-parameter -o build/libcoredll.so stubs/coredll.c
	cp build/libcoredll.so build/libcoredll.dll.so
	dotnet build stubs/ReaderDevice.csproj
	dotnet build example

# Runs $(1) while the stand-in reader device answers on build/reader, then stops the device.
with_device = socat PTY,link=build/reader,raw,echo=0 "EXEC:mono stubs/bin/Debug/net48/ReaderDevice.exe" & pid=$$!; \
	for i in $$(seq 50); do [ -e build/reader ] && break; sleep 0.1; done; \
	$(1); status=$$?; kill $$pid; exit $$status

# The example through a SerialReader on the stand-in's pty.
example: all
	$(call with_device,LD_PRELOAD=$(CURDIR)/build/libmodemlines.so mono example/bin/Debug/net48/Example.exe build/reader)

# The example through the DalsavanDriverReader, after the driver installer's stand-in.
example-driver: all
	$(call with_device,cd example/bin/Debug/net48 && export MONO_REGISTRY_PATH=$(CURDIR)/build/registry RFD1=$(CURDIR)/build/reader && sh $(CURDIR)/stubs/install-driver.sh 1 && mono Example.exe --driver)

.PHONY: test all example example-driver
