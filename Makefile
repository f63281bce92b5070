# Builds the program, its tests and the stand-in for the Windows network calls (stubs/),
# runs the tests, and starts the program under Mono with the stand-in loaded.
APP = src/bin/Debug/net48/NetworkDriveMapper.exe
TESTS = tests/bin/Debug/net48/NetworkDriveMapper.Tests.dll
STUB = $(CURDIR)/stubs/bin/libmpr.so
STUB_ENV = LD_PRELOAD=$(STUB) LD_LIBRARY_PATH=$(dir $(STUB))
PACKAGES = $(shell dotnet nuget locals global-packages --list | sed 's/^[^:]*: //')
XUNIT = $(PACKAGES)xunit.runner.console/2.9.3/tools/net48/xunit.console.exe

.PHONY: build test run

build:
	mkdir -p stubs/bin
	gcc -shared -fPIC -O2 -Wall -o $(STUB) stubs/wnet_stub.c
	dotnet build tests -nologo -v quiet

# Needs a display (xvfb-run); the sign-in, heartbeat and log files land in a fresh HOME.
test: build
	HOME=$$(mktemp -d) $(STUB_ENV) mono $(XUNIT) $(TESTS) -parallel none -noshadow

# WNET_STUB_DIR holds the stand-in's drives and shares; a new one starts with the target share.
run: build
	dir=$${WNET_STUB_DIR:-$${TMPDIR:-/tmp}/wnet-stub}; \
	[ -d "$$dir" ] || mkdir -p "$$dir/DravaviaSql/DravaviaSQL"; \
	WNET_STUB_DIR="$$dir" $(STUB_ENV) mono $(APP)
