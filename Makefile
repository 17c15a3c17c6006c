all: bin/MoveGuard.exe bin/libwin32.so bin/MoveGuard.exe.config

bin/MoveGuard.exe: src/MoveGuard.cs
	mkdir -p bin
	mcs -target:winexe -out:$@ $<

bin/libwin32.so: stubs/win32.c
	mkdir -p bin
	cc -shared -fPIC -Wall -o $@ $< -lX11

bin/MoveGuard.exe.config: stubs/MoveGuard.exe.config
	mkdir -p bin
	cp $< $@

test: all
	xvfb-run -a bash tests/run.sh

.PHONY: all test
