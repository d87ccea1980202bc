# `make test` builds the program, the stand-ins in stubs/ and the tests, then runs the tests
# under Xvfb. `make run` starts the program with the stand-ins, on the display in DISPLAY
# (or under Xvfb: `xvfb-run -a make run`); it writes its log files in this folder.
PACKAGES = $(shell dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
export LD_LIBRARY_PATH := $(CURDIR)/stubs$(if $(LD_LIBRARY_PATH),:$(LD_LIBRARY_PATH))

.PHONY: test run

stubs/libstandin.so: stubs/aioaio.c stubs/win32.c stubs/win32.h
	gcc -shared -fPIC -O2 -Wall -o $@ stubs/aioaio.c stubs/win32.c -lpthread -lm

test: stubs/libstandin.so
	dotnet build tests/ADLoggingDemo.Tests.csproj
	cd tests/bin/Debug/net48 && xvfb-run -a mono $(PACKAGES)xunit.runner.console/2.9.3/tools/net48/xunit.console.exe ADLoggingDemo.Tests.dll -parallel none

run: stubs/libstandin.so
	dotnet build src/ADLoggingDemo.csproj
	mono src/bin/Debug/net48/ADLoggingDemo.exe
