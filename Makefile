# Builds the program, the stand-ins and the tests; see README.md.
KERNEL32 = stubs/kernel32/libkernel32.so
PRELOAD = LD_PRELOAD=$(CURDIR)/$(KERNEL32)

.PHONY: build test run

$(KERNEL32): stubs/kernel32/kernel32.c
	gcc -Wall -shared -fPIC -O2 -o $@ $<

build: $(KERNEL32)
	dotnet build src

test: $(KERNEL32)
	$(PRELOAD) xvfb-run -a dotnet test tests/USBENCPlus.Tests --blame-hang-timeout 2min --blame-hang-dump-type none

run: build
	$(PRELOAD) mono src/bin/Debug/net48/USBENCPlus.exe
