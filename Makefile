# Builds the user32/kernel32 stand-in and the library, and runs the tests under Mono.
STUBS := stubs/win32
export LD_LIBRARY_PATH := $(CURDIR)/$(STUBS):$(LD_LIBRARY_PATH)

.PHONY: all stubs build test demo

all: build

stubs: $(STUBS)/libuser32.so $(STUBS)/libkernel32.so

$(STUBS)/libuser32.so $(STUBS)/libkernel32.so: $(STUBS)/win32.c
	gcc -shared -fPIC -O2 -Wall -o $@ $< -lXss -lX11 -lpthread

build: stubs
	dotnet build src/ObriMex.Timers.csproj

test: stubs
	dotnet test tests/ObriMex.Timers.Tests

demo: stubs
	dotnet build -v q -nologo examples/IdleDemo
	mono examples/IdleDemo/bin/Debug/net48/IdleDemo.exe $(ARGS)
